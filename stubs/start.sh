#!/bin/sh
# Starts the device stand-in with a device list (stubs/devices.txt by default), then VelleTor, and stops
# the stand-in when the window is closed. Run from the repository root after the build.
export MONO_IOMAP=all
mono build/DeviceSim.exe "${1:-stubs/devices.txt}" &
sim=$!
mono build/VelleTor.exe
kill $sim
