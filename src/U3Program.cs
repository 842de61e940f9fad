/*
 * Flashes a firmware image onto a U3 device over its raw command interface, driven by a manager
 * thread through program(). A hex file is parsed into a U3Image, then the device is moved between
 * intermediate and normal modes while page ranges are erased and rewritten from that image's
 * buffers. connect() reopens the device after each mode switch, since the handle must be
 * re-established before the next command. Shared fields carry the hardware letter, file and
 * firmware versions, the phase flag and a forced-unlock flag, and together these decide which
 * pages are written and whether each flash command is preceded by an unlock. Progress is reported
 * to the sender as written blocks over total blocks.
 */
using System;
using System.IO;
using System.Threading;

using LabJack.LabJackUD;

namespace VelleTor
{
    /// <summary>
    /// Extends DeviceProgram, so localID, errorMsg, isProgramming, sender and openUD come from the
    /// base class.
    /// </summary>
    class U3Program : DeviceProgram
    {
        /// <summary>
        /// Parsed firmware image; set only by createImage(), so it must be called before any
        /// eraseWritePages() call reads its buffers.
        /// </summary>
        private U3Image image;
        /// <summary>
        /// Version of the firmware file; along with hwType it picks the page ranges in
        /// programPhase3() and feeds the unlock rule.
        /// </summary>
        public double fileVer;
        public string fileType;
        /// <summary>
        /// Count of non-blank 32-byte blocks written so far; kept as a double so that curBlocksW /
        /// totalBlocksW is a fraction, not integer division.
        /// </summary>
        private double curBlocksW;
        /// <summary>
        /// Expected block count for the whole run, taken from the image's block counts for the
        /// current hardware letter.
        /// </summary>
        private double totalBlocksW;
        /// <summary>
        /// Stage marker set as program() advances (1000 before flashing, then 0 to 4); values 1 to
        /// 4 match the cases of getErrorForMessageBox().
        /// </summary>
        public int stageError;
        /// <summary>
        /// Firmware version currently on the device, compared with fileVer at 1.31 in
        /// unlockFlash().
        /// </summary>
        public double fwVer;
        
        /// <summary>
        /// False while the intermediate image is written in phase 1 and true from phase 2 on; it
        /// selects one branch of the unlock rule.
        /// </summary>
        public bool progMain;
        /// <summary>
        /// Set by erasePage() when the device answers with error 25, making every later
        /// unlockFlash() call send the unlock command; program() clears it at start and after each
        /// phase 2.
        /// </summary>
        private bool forceUnlock;

        /// <summary>
        /// hwType is the letter detected at connect or start of programming; curHWType is re-read
        /// after phase 2 to see whether the device now reports a different letter.
        /// </summary>
        public string hwType, curHWType;

        /// <summary>
        /// Raw device handle used for every write/read in this class.
        /// </summary>
        public U3 u3;
        
        /// <summary>
        /// used to track whether the device has been identified. After this has been set, 
        /// retrying means closing and reopening via USB address
        /// </summary>
        public bool reconnect;

        public U3Program()
        {
            // The default constructor opens by local ID 0; the other overload keeps the caller's
            // ID.
            localID = 0;
            errorMsg = "";
            fileVer = 0;
            curBlocksW = 0;
            totalBlocksW = 0;
            stageError = 0;
            fwVer = 0;
            progMain = false;
            forceUnlock = false;
            fileType = "";
            hwType = "";
            curHWType = "";
            u3 = new U3();
            reconnect = false;

            isProgramming = false;
        }

        /// <summary>
        /// used when a specific local ID is set (should still be on bus when we open) to assign correct local ID
        /// </summary>
        /// <param name="localID">local ID to use when opening (same as input in open())</param>
        public U3Program(int localID)
        {
            // Unlike the default constructor, this one leaves errorMsg and totalBlocksW at
            // whatever the base class and field defaults give.
            this.localID = localID;
            curBlocksW = 0;
            fileVer = 0;
            stageError = 0;
            fwVer = 0;
            progMain = false;
            forceUnlock = false;
            fileType = "";
            hwType = "";
            curHWType = "";
            u3 = new U3();
            reconnect = false;

            isProgramming = false;
        }

        /// <summary>
        /// fileType is one of "a", "b" or "c" and must match hwType, otherwise createImage()
        /// returns a 140–161 code.
        /// </summary>
        public void setFileVersion(double fileVersion, string fileType)
        {
            this.fileVer = fileVersion;
            this.fileType = fileType;
        }

        /// <summary>
        /// Must be set before programming because unlockFlash() compares it to 1.31.
        /// </summary>
        public void setFirmwareVersion(double fwVer)
        {
            this.fwVer = fwVer;
        }

        /// <summary>
        /// Public entry passes false, so once reconnect is set the device is reopened by its USB
        /// path rather than re-enumerated.
        /// </summary>
        public override int connect()
        {
            return this.connect(false);
        }

        /// <summary>
        /// Releases the raw handle; connect() also calls close() before every fresh open.
        /// </summary>
        public override void close()
        {
            this.u3.close();
        }

        /// <summary>
        /// Tries first to re-establish connection with U3 via USB path, then to open via original local id.
        /// Will try 4 times.
        /// </summary>
        /// <param name="firstFound">used to open via USB again if we originally tried local id but couldn't connect</param>
        /// <returns>0 if connect was successfull; error code if not</returns>
        private int connect(bool firstFound)
        {
            // Attempt counter; a thrown error on the fourth attempt ends the loop with code 3.
            int count = 0;
            bool noError = false;
            bool claimed = false;
            string extraErrorMsg;

            while (true)
            {
                ++count;
                noError = false;
                try
                {
                    // Reopen is used only after a first successful connect, when the device was
                    // not opened as first-found.
                    if (this.reconnect && this.localID != LJUD_Constants.MUST_ENUM && !firstFound)
                    {
                        Console.Out.WriteLine("U3Program: reopen");
                        // claimed is set by the U3 call when another process holds the device,
                        // which chooses the more specific message.
                        if (this.u3.reopen(ref claimed) == false)
                        {
                            if (claimed)
                                throw new Exception("Could not reopen device. Device is already opened via USB in another program or process.");
                            else
                            {
                                // During programming the message appends firstFoundRetryMsg to
                                // guide the user.
                                string ffExtraMsg = isProgramming ? " " + firstFoundRetryMsg : "";
                                throw new Exception("Could not reopen device." + ffExtraMsg);
                            }
                        }
                        else
                        {
                            this.errorMsg = "";
                        }
                    }
                    else
                    {
                        extraErrorMsg = "";
                        // Closing first makes each attempt start from a released handle.
                        u3.close();
                        Console.Out.WriteLine("Open - FF=" + firstFound); ;
                        // First-found open passes 0 with the enumerate flag; a localID outside
                        // 0–255 that is not MUST_ENUM leaves noError false and the attempt fails.
                        if (this.localID == LJUD_Constants.MUST_ENUM || firstFound)
                            noError = u3.open(0, true, ref claimed);
                        else if (this.localID >= 0 && this.localID <= 255)
                            noError = u3.open((uint)this.localID, false, ref claimed);
                        // The wording differs because a first-found open cannot tell which device
                        // was claimed, while a local-ID open reports that some device was.
                        if (claimed)
                        {
                            if (this.localID == LJUD_Constants.MUST_ENUM || firstFound)
                                extraErrorMsg = " Device is already opened via USB in another program or process.";
                            else
                                extraErrorMsg = " Detected a device that is already opened via USB in another program or process.";
                        }
                        // Turning a failed open into an exception routes it through the same retry
                        // path as every other error.
                        if (noError == false)
                        {
                            throw new Exception("Could not open or find device." + extraErrorMsg);
                        }
                    }

                    // Also opens the device through the UD driver, matched by the serial number
                    // read from the raw handle.
                    openUD(LJUD.DEVICE.U3, false, u3.serialNumber.ToString());

                    //Find device type - U3 VERSION A or U3 VERSION B
                    this.hwType = this.checkU3HWType();

                    // An unknown hardware version throws from checkU3HWType() and counts as a
                    // failed attempt; success clears the error and enables reopen mode.
                    errorMsg = "";
                    this.reconnect = true;
                    return 0;
                }
                catch (Exception e)
                {
                    // errorMsg keeps only the most recent attempt's message.
                    Console.Out.WriteLine("U3Program connect() open error, try # " + count + ", error: " + e.ToString());
                    this.errorMsg = e.Message + "\r\n";
                    if (count >= 4)
                        return 3;
                    else
                        continue;
                }
            }
        }

        /// <summary>
        /// Maps the raw handle's exact hardware version to a letter: 1.2 gives "a", 1.21 gives "b",
        /// 1.3 gives "c"; any other value, such as 1.22, throws.
        /// </summary>
        public string checkU3HWType()
        {
            string hwTypeLocal = "";
            // These are exact floating-point comparisons, so hwVersion must hold exactly one of
            // these three values.
            if (this.u3.hwVersion == 1.2)
                hwTypeLocal = "a";
            else if (this.u3.hwVersion == 1.21)
                hwTypeLocal = "b";
            else if (this.u3.hwVersion == 1.3)
                hwTypeLocal = "c";
            else
                throw new Exception("Unknown hardware version");
            return hwTypeLocal;
        }

        /// <summary>
        /// The main programming routine used with the DeviceProgramManager's thread. 
        /// This is used to program a U3 found at the bus and is identified as LocalID 0.
        /// </summary>
        public override int program(System.IO.FileInfo fileInfo, object sender)
        {
            // Returns 113 for unknown hardware, createImage()'s code on a bad image, 130 or 112 on
            // exceptions, connect()'s 3 on a failed reconnect, and ErrorCode.RESET on success.
            int cError = 0;
            //Program Firmware

            this.sender = sender;
            // 1000 marks that no flashing stage has started; getErrorForMessageBox() returns an
            // empty string for it.
            stageError = 1000;
            this.forceUnlock = false;
            isProgramming = false;

            // hwType is read again here from the current handle, so it matches the device in use
            // before the image is checked.
            Console.WriteLine("getting hardware type");
            //Find device type - U3 VERSION A or U3 VERSION B
            try { this.hwType = checkU3HWType(); }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return 113;
            }

            Console.WriteLine("programU3");

            try
            {
                // 4000 is the only code whose detail text is taken from the image and shown
                // through the sender's status.
                cError = this.createImage(fileInfo.FullName);
                if (cError != 0)
                {
                    Console.WriteLine("here2 - " + cError);
                    // For 4000 the image has been created, so image.errorText can be read; for the
                    // 140–161 mismatch codes image may still be unset.
                    if (cError == 4000)
                    {
                        ((VelleTor)sender).setStatus(image.errorText);
                    }

                    return cError;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.ToString());
                return 130;
            }

            // Set only after the image is accepted, so connect() adds firstFoundRetryMsg to reopen
            // failures only while flashing.
            isProgramming = true;

            try
            {
                curBlocksW = 0;

                //U3 VERSIONIZER
                if (hwType == "c")
                {
                    // Hardware "c" uses a single main image; the progress total excludes
                    // intermediate blocks because none are written.
                    totalBlocksW = image.mainCBlocks;
                    stageError = 0;
                    // A device already in intermediate mode skips the switch and its 5-second
                    // wait.
                    if (u3.inIntermediate == false)
                    {
                        Console.Out.WriteLine("Switching to Intermediate");
                        ((VelleTor)sender).setStatus("Switching modes ...");
                        switchToIntermediate();

                        Console.Out.WriteLine("Done switching - Cur Block " + curBlocksW);
                    }
                    // The first connect's result is checked; a failure returns 3 before any page
                    // is erased.
                    stageError = 2;


                    cError = connect();
                    if(cError != 0)
                        return cError;
                    connect();
                    Console.Out.WriteLine("Programing C");
                    // Erases and writes pages 16 through 119 from the "c" main buffer.
                    programPhase1C();


                    Console.Out.WriteLine("Switching to Normal C");
                    ((VelleTor)sender).setStatus("Switching modes ...");
                    // After returning to normal mode the handle is reopened before the reset
                    // command is sent.
                    stageError = 3;
                    switchToNormal();
                    Console.Out.WriteLine("Reset  Cur Block " + curBlocksW);
                    connect();
                    // Stage 4 maps to the message saying flashing finished but communication after
                    // reset failed.
                    stageError = 4;
                    hardReset();
                    Console.Out.WriteLine("Done");
                }
                else
                {
                    //3RD PART DENOTES NEED TO WAIT - HIGH TIME THEN SWITCH TO INTERMEDIATE
                    if (hwType == "b")
                        totalBlocksW = image.mainBBlocks + image.intBlocks;
                    else
                        totalBlocksW = image.mainBlocks + image.intBlocks;

                    // Example: with mainBBlocks 300 and intBlocks 100 on "b", progress is measured
                    // against 400 blocks.
                    Console.WriteLine("totalBlocks = " + totalBlocksW);

                    // If already in intermediate mode, phase 1 is skipped and the counter starts
                    // at intBlocks as if it had run.
                    if (u3.inIntermediate)
                    {
                        curBlocksW = image.intBlocks;
                        stageError = 2;
                    }
                    else
                    {
                        // Phase 1 writes the intermediate buffer, so progMain is false for its
                        // unlock decisions.
                        progMain = false;

                        Console.Out.WriteLine("Programming phase 1");
                        stageError = 1;
                        programPhase1();

                        System.Console.Out.WriteLine("Switching to Intermediate");
                        ((VelleTor)sender).setStatus("Switching modes ...");
                        stageError = 2;
                        switchToIntermediate();

                        System.Console.Out.WriteLine("Done switching - BC " + curBlocksW);
                    }

                    // loop stays true only when the device changes from "a" to "b" and must run
                    // phase 2 again; the for allows at most two passes.
                    bool loop = true;
                    this.curHWType = "";
                    progMain = true;

                    //this will reopen the U3 if the programming set the U3 back into normal mode (firmware such as 0.76)
                    for (int i = 0; i < 2 && loop != false; ++i)
                    {
                        // Every pass starts with a reconnect, because each mode switch needs the
                        // handle re-established.
                        cError = connect();
                        if (cError != 0)
                            return cError;

                        Console.Out.WriteLine("Programing phase 2");
                        programPhase2();

                        // The error-25 fallback lasts only for the phase 2 pass that triggered it.
                        this.forceUnlock = false;

                        //this usually means we are in firmware 0.76 and we programmed the intermediate first, then the main so we need to swith to normal
                        //this can also mean that we're programming a FW <= 1.20 and we are in hwtype a (first and from download catalog)
                        if ((this.hwType == "b" && this.fileVer < 1.2) || (this.hwType == "a"))
                        {
                            // On "a", or "b" with a file below 1.2, the device goes back to normal
                            // mode before phase 3.
                            Console.Out.WriteLine("Switching to Normal - U3 is " + hwType);
                            ((VelleTor)sender).setStatus("Switching modes ...");
                            stageError = 3;
                            switchToNormal();
                            Console.Out.WriteLine("Done switching");
                        }


                        // Re-reading the letter after the switch shows whether phase 2 has changed
                        // the reported hardware version.
                        this.curHWType = this.checkU3HWType();

                        //haven't switched to normal in firmware 1.20 yet
                        if (this.hwType == "a" && this.curHWType == "b")
                        {
                            // Example: a device detected as "a" that now reports 1.21 becomes "b",
                            // gets the "b" block total, returns to intermediate and repeats phase
                            // 2 with progress reset to intBlocks.
                            this.hwType = curHWType;
                            totalBlocksW = image.mainBBlocks + image.intBlocks;

                            ((VelleTor)sender).setStatus("Switching modes ...");
                            switchToIntermediate();
                            Console.Out.WriteLine("Switching to intermediate again and programming part 3");
                            loop = true;
                            curBlocksW = image.intBlocks;
                        }
                        else
                        {
                            loop = false;
                        }
                    }
                    // Still needing another pass after two tries throws, which the catch below
                    // turns into code 112.
                    if (loop == true)
                        throw new Exception();


                    // Only these cases switched to normal above, so only they need a reconnect
                    // before phase 3.
                    if ((this.hwType == "b" && this.fileVer < 1.2) || this.hwType == "a")
                    {
                        Console.Out.WriteLine("Opening U3");
                        cError = connect();
                        if (cError != 0)
                            return cError;
                    }

                    Console.Out.WriteLine("Programing phase 3");
                    // Page ranges for phase 3 depend on hwType and fileVer; see programPhase3().
                    programPhase3();


                    //this usually means this is a FW >= 1.20 or were haven't switched to normal yet, but we need to
                    if (this.hwType == "b" && this.fileVer >= 1.2)
                    {
                        // For "b" with a 1.2-or-newer file, the switch back to normal happens
                        // after phase 3 instead of before it.
                        System.Console.Out.WriteLine("Switching to Normal");
                        ((VelleTor)sender).setStatus("Switching modes ...");
                        stageError = 3;
                        switchToNormal();
                    }


                    Console.Out.WriteLine("Reset  BC " + curBlocksW);
                    // Final reconnect then reset; the result of this connect() is not examined.
                    stageError = 4;
                    connect();
                    hardReset();
                    Console.Out.WriteLine("Done");
                }
            }
            catch (Exception e)
            {
                // Any exception in the flashing steps ends the run with 112 and leaves
                // isProgramming true.
                Console.Out.WriteLine(e.ToString());
                errorMsg = e.Message + "\r\n";
                return 112;
            }

            // ErrorCode.RESET is the success result, telling the caller the device has been reset.
            isProgramming = false;

            return ErrorCode.RESET; //SUCCESS
        }



        /// <summary>
        /// Takes the given LabJack .hex file and tries to parse the binary info from it. 
        /// </summary>
        /// <returns>
        /// 0 if the file was parsed successfully
        /// 4000-4025 if the file could not be parsed. Error codes 4001-4999, 
        /// are returned from U3Image.parseLine(). Error codes 4024 and 4025 are returned if the image is missing 
        /// end of file records (LEF or MEF record).
        /// 130 is returned if some other error occurred using the .hex image.
        /// </returns>
        public int createImage(String fName)
        {
            // Checks the file's letter against the hardware letter before parsing, then checks the
            // parsed image's stage.
            int cError = 0;

            // Six mismatch codes: tens digit gives the file letter (14 for a, 15 for b, 16 for c),
            // the last digit gives which other hardware it met.
            if (this.fileType == "a" && this.hwType == "b")
                return 140;
            if (this.fileType == "a" && this.hwType == "c")
                return 141;
            if (this.fileType == "b" && this.hwType == "a")
                return 150;
            if (this.fileType == "b" && this.hwType == "c")
                return 151;
            if (this.fileType == "c" && this.hwType == "a")
                return 160;
            if (this.fileType == "c" && this.hwType == "b")
                return 161;


            // A fresh image is built on every call, so no buffers carry over from an earlier file.
            Console.WriteLine("creating new image");
            image = new U3Image();
            Console.WriteLine("parsing data from file");
            // Parsing uses fileType, so the matching main buffer for that letter is filled.
            cError = image.readHex(fName, this.fileType);
            // The stage check happens before cError is returned, so a stage mismatch reports 131
            // or 132 even when readHex also returned an error.
            if (hwType == "b" && image.stage != 2)
                return 131;
            else if (hwType == "c" && image.stage != 0)
                return 132;

            Console.WriteLine("image created with error: " + cError);

            return cError;
        }

        /// <summary>
        /// Writes the intermediate buffer (main false) to pages 16 to 28.
        /// </summary>
        public void programPhase1() { eraseWritePages(16, 29, false); }

        /// <summary>
        /// Writes the "c" main buffer to pages 16 to 119.
        /// </summary>
        public void programPhase1C() { eraseWritePages(16, 120, true); }

        /// <summary>
        /// Writes main pages 0 to 15; page 1 is skipped inside eraseWritePages().
        /// </summary>
        public void programPhase2() { eraseWritePages(0, 16, true); }

        /// <summary>
        /// Example: "b" with fileVer 1.3 writes pages 32–124; "b" with 1.1 writes 16–28 and then
        /// 31–78; "a" writes only 16–28.
        /// </summary>
        public void programPhase3()
        {
            // && binds tighter than ||, so this reads (fileVer < 1.2 and "b") or "a".
            if (this.fileVer < 1.2 && this.hwType =="b" || this.hwType == "a")
                eraseWritePages(16, 29, true);
            // The "b" ranges are written after the shared 16–28 range when both apply.
            if (this.hwType == "b")
            {
                if (this.fileVer >= 1.2)
                    eraseWritePages(32, 125, true);
                else
                    eraseWritePages(31, 79, true);
            }
        }

        /// <summary>
        /// Erases every page in [pageStart, pageStop) first, then writes each page's 16 blocks of
        /// 32 bytes, skipping page 1 in both loops and skipping any block that is all 255.
        /// </summary>
        public void eraseWritePages(uint pageStart, uint pageStop, bool main)
        {
            //Write Main Program
            bool blankBlock = true;
            // Tracks whether the whole page was 255 only for the log line; erasing happens
            // regardless.
            bool blankPage = true;
            byte[] tempBuff = new byte[32];

            Console.Out.WriteLine("Erasing pages");
            // All erases finish before any write, so a failure partway through writing leaves
            // later pages blank.
            for (uint count = pageStart; count < pageStop; count++)
            {
                //U3B
                if (count == 1)
                    continue;
                // erasePage() throws on a bad reply, which aborts the whole programming run.
                Console.WriteLine("Erasing page " + count);
                this.erasePage(count);
                Console.WriteLine("Erased page " + count);
            }

            Console.Out.WriteLine("Writing pages");
            // Each page is 512 bytes in the image buffers, 16 blocks times 32 bytes.
            for (uint pagecounter = pageStart; pagecounter < pageStop; pagecounter++)
            {
                blankPage = true;
                if (pagecounter == 1)
                    continue;

                // The same 32-byte buffer is reused for each block, and every byte is overwritten
                // before it is sent.
                for (uint blockcounter = 0; blockcounter < 16; blockcounter++)
                {
                    blankBlock = true;
                    for (uint bytecounter = 0; bytecounter < 32; bytecounter++)
                    {
                        // Example: page 17, block 3, byte 5 reads buffer index 17*512 + 3*32 + 5 =
                        // 8805.
                        uint dataPointer = ((pagecounter * 512) + (blockcounter * 32) + bytecounter);
                        // For main writes the buffer follows hwType: "b" and "c" have their own,
                        // any other letter uses mainbuffer.
                        if (main)
                            if (this.hwType == "b")
                                tempBuff[bytecounter] = image.mainbufferB[dataPointer];
                            else if (this.hwType == "c")
                                tempBuff[bytecounter] = image.mainbufferC[dataPointer];
                            else
                                tempBuff[bytecounter] = image.mainbuffer[dataPointer];
                        else
                            tempBuff[bytecounter] = image.interbuffer[dataPointer];

                        // 255 is the erased value, so a block of all 255 bytes is already correct
                        // after erase and is not sent.
                        if (tempBuff[bytecounter] != 255)
                        {
                            blankBlock = false;
                            blankPage = false;
                        }
                    }
                    // Only written blocks count toward progress, matching image block totals that
                    // count non-blank blocks.
                    if (!blankBlock)
                    {
                        writeBlock(pagecounter, blockcounter, tempBuff);
                        // Example: 30 of 120 blocks written gives a progress value of 25 sent to
                        // the sender after this page.
                        curBlocksW++;
                    }
                }
                if (blankPage)
                    System.Console.WriteLine("Did not write page " + pagecounter);
                else
                    System.Console.WriteLine("Wrote page " + pagecounter);
                ((VelleTor)sender).setStatus(Convert.ToInt32((curBlocksW / totalBlocksW) * 100), 2);
            }
        }

        /// <summary>
        /// Sends a fixed 8-byte mode command and requires the reply's bytes 4 to 7 to echo the
        /// command's bytes 4 to 7.
        /// </summary>
        public void switchToIntermediate()
        {
            // Both this command and switchToNormal() share bytes 0–5 and differ only in bytes 6–7.
            byte[] commandBytes = new byte[8];
            byte[] rxBuff = new byte[8];
            commandBytes[0] = 28;
            commandBytes[1] = 248;
            commandBytes[2] = 1;
            commandBytes[3] = 34;
            commandBytes[4] = 255;
            commandBytes[5] = 0;
            commandBytes[6] = 204;
            commandBytes[7] = 51;

            // Reads exactly 8 bytes; a reply that fails either check throws and program() returns
            // 112.
            u3.write(commandBytes, 8);
            u3.read(rxBuff, 8);

            // Bytes 4–5 of the reply are checked against 255 and 0, as sent.
            if (rxBuff[4] != 255 || rxBuff[5] != 0) { throw new Exception("SwitchToIntermediate: returned bytes checksum error"); }
            if (rxBuff[6] != 204 || rxBuff[7] != 51) { throw new Exception("SwitchToIntermediate: returned bytes 6 or 7 are incorrect"); }

            // Blocks for 5 seconds; program() reopens the handle with connect() after this switch.
            Thread.Sleep(5000);
        }

        /// <summary>
        /// Same frame as switchToIntermediate() with different bytes 6–7 and a shorter wait.
        /// </summary>
        public void switchToNormal()
        {
            byte[] commandBytes = new byte[8];
            byte[] rxBuff = new byte[8];
            commandBytes[0] = 28;
            commandBytes[1] = 248;
            commandBytes[2] = 1;
            commandBytes[3] = 34;
            commandBytes[4] = 255;
            commandBytes[5] = 0;
            commandBytes[6] = 187;
            commandBytes[7] = 68;

            // The reply is checked the same way: bytes 4–7 must match what was sent.
            u3.write(commandBytes, 8);
            u3.read(rxBuff, 8);

            if (rxBuff[4] != 255 || rxBuff[5] != 0) { throw new Exception("SwitchToNormal: returned bytes checksum error"); }
            if (rxBuff[6] != 187 || rxBuff[7] != 68) { throw new Exception("SwitchToNormal: returned bytes 6 or 7 are incorrect"); }

            // Blocks for 4.5 seconds before the caller reconnects or resets.
            Thread.Sleep(4500);
        }

        /// <summary>
        /// Sends the erase command twice; an error code 25 on the first reply turns on forceUnlock
        /// so the second attempt is preceded by an unlock.
        /// </summary>
        private void erasePage(uint pagenum)
        {
            byte[] commandBytes = new byte[8];
            byte[] rxBuff = new byte[8];

            // The second pass runs even when the first succeeded; only a non-zero error on the
            // second pass, or any error other than 25 on the first, throws.
            for (int extLoop = 0; extLoop < 2; ++extLoop)
            {
                // Unlock is re-evaluated before each command, so setting forceUnlock changes the
                // second pass.
                unlockFlash();
                commandBytes[0] = 0;
                commandBytes[1] = 248;
                commandBytes[2] = 1;
                commandBytes[3] = 32;
                commandBytes[4] = 0;
                commandBytes[5] = 0;
                // The page number is cast to a byte; pages used here go up to 124, which fits.
                commandBytes[6] = (byte)pagenum;
                commandBytes[7] = 0;
                // The checksum is computed by the U3 class over the frame and written into it
                // before sending.
                u3.extendedChecksum(ref commandBytes);

                u3.write(commandBytes, 8);
                u3.read(rxBuff, 8);
                // Bytes 1–3 of the reply must match the command; the full reply is put in the
                // message for diagnosis.
                if (rxBuff[1] != 248 || rxBuff[2] != 1 || rxBuff[3] != 32)
                {
                    throw new Exception("ErasePage: returned wrong command bytes (" + rxBuff[0] + ", " + rxBuff[1] + ", " + rxBuff[2] + ", " + rxBuff[3] + ", " + rxBuff[4] + ", " + rxBuff[5] + ", " + rxBuff[6] + ", " + rxBuff[7] + ")");
                }
                // extLoop < 1 means code 25 is tolerated only on the first pass.
                if (rxBuff[6] == 25 && extLoop < 1)
                {
                    Console.WriteLine("Received errorcode 25, using locks now");
                    this.forceUnlock = true;
                }
                else if (rxBuff[6] != 0)
                {
                    throw new Exception("ErasePage: returned error # " + rxBuff[6]);
                }
            }
        }

        /// <summary>
        /// Sends one 32-byte block in a 40-byte frame: 8 header bytes, page in byte 6, block in
        /// byte 7, data in bytes 8–39.
        /// </summary>
        private void writeBlock(uint pagenum, uint blocknum, byte[] data)
        {
            // Frame size 40 matches the length passed to u3.write() below.
            byte[] commandBytes = new byte[40];
            byte[] rxBuff = new byte[8];
            // Every block write may be preceded by an unlock, following the same rule as erases.
            unlockFlash();

            commandBytes[0] = 0;
            commandBytes[1] = 248;
            commandBytes[2] = 17;
            commandBytes[3] = 33;
            commandBytes[4] = 0;
            commandBytes[5] = 0;
            commandBytes[6] = (byte)pagenum;
            commandBytes[7] = (byte)blocknum;

            // Copies exactly 32 bytes, so data must hold at least 32.
            for (int b = 0; b < 32; b++)
                commandBytes[8 + b] = data[b];
            // Checksum is filled in after the data copy so it covers the block contents.
            u3.extendedChecksum(ref commandBytes);

            u3.write(commandBytes, 40);
            u3.read(rxBuff, 8);
            // The reply header is checked as 248, 1, 33 in bytes 1–3.
            if (rxBuff[1] != 248 || rxBuff[2] != 1 || rxBuff[3] != 33)
            {
                throw new Exception("WriteBlock: returned wrong command bytes (" + rxBuff[1] + ", " + rxBuff[2] + ", " + rxBuff[3] + ")");
            }
            // Byte 6 of the reply carries the device's error code; any non-zero value aborts.
            if (rxBuff[6] != 0)
            {
                throw new Exception("WriteBlock: returned error # " + rxBuff[6]);
            }
        }

        /// <summary>
        /// Sends an unlock command before a flash erase or write when the hardware, versions and
        /// phase call for it, or when forceUnlock is set.
        /// </summary>
        private void unlockFlash()
        {
            //U3C doesn't use the lock key
            if (this.hwType == "c")
                return;

            // Example: "b" with fwVer 1.30, fileVer 1.32 unlocks only when progMain is true; with
            // fwVer 1.32 and fileVer 1.30 it unlocks only when progMain is false; both at or above
            // 1.31 always unlocks on "b".
            if ((this.hwType == "b" || this.curHWType == "b") && (this.fwVer >= 1.31 && this.fileVer >= 1.31 || this.progMain && this.fwVer < 1.31 && this.fileVer >= 1.31 || !this.progMain && this.fwVer >= 1.31 && this.fileVer < 1.31) || this.forceUnlock)
            {
                Console.WriteLine("unlocking");
                byte[] commandBytes = new byte[8];
                byte[] rxBuff = new byte[8];

                // Fixed 8-byte unlock frame sent without a checksum call.
                commandBytes[0] = 29;
                commandBytes[1] = 248;
                commandBytes[2] = 1;
                commandBytes[3] = 35;
                commandBytes[4] = 255;
                commandBytes[5] = 0;
                commandBytes[6] = 170;
                commandBytes[7] = 85;

                // The reply is read to keep the exchange in step, but its contents are not
                // checked.
                u3.write(commandBytes, 8);
                u3.read(rxBuff, 8);
            }
        }

        /// <summary>
        /// Sends a 4-byte reset command as the last step of a successful run.
        /// </summary>
        private void hardReset()
        {
            byte[] commandBytes = new byte[4];
            byte[] rxBuff = new byte[4];

            commandBytes[0] = 155;
            commandBytes[1] = 153;
            commandBytes[2] = 2;
            commandBytes[3] = 0;

            // The reply is read but not examined; program() returns RESET either way.
            u3.write(commandBytes, 4);
            u3.read(rxBuff, 4);
        }

        /// <summary>
        /// Converts internal errorLocation codes to message box strings. Message boxes are optional, but
        /// show up when an error, success, or warning in the program occurs.
        /// </summary>
        /// <param name="errorLocation">the internal error/reason for the message box</param>
        /// <returns></returns>
        public static string getErrorForMessageBox(int errorLocation)
        {
            // Local variable, unrelated to the errorMsg field.
            string errorMsg;

            // Values match stageError: 1–3 give "FAILURE", 4 gives the reset-recovery message, and
            // 0, 1000 or anything else gives an empty string.
            switch (errorLocation)
            {
                case 1:
                case 2:
                case 3:
                    errorMsg = "FAILURE";
                    break;
                case 4:
                    errorMsg = "Flash completed, but communication could not be re-established after resetting the U3. Please disconnect any jumpers to SPC/SCL, power cycle the U3 and select “Get Version Numbers.” If version information is displayed the U3 is ready for use. If “Get Version Numbers” fails please consult Section 1.2 of the U3 Datasheet revision 1.00 or later.";
                    break;
                default:
                    errorMsg = "";
                    break;
            }
            return errorMsg;
        }
    }
}
