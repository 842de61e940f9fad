/* Stand-in for the USB library LabJackWUSB.dll that src/Device.cs imports: no USB device exists here.
 * The seven functions, under plain names (VelleTor.exe.config maps the DLL and its mangled entry points
 * to them), forward each call to the device stand-in (stubs/DeviceSim), one text line each way over
 * loopback TCP, on the port in VELLETOR_SIM_PORT (default 52399). */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } usb_guid;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int sim = -1;

static int exchange(const char *request, char *reply, size_t size)
{
	size_t got = 0;
	if (sim < 0) {
		const char *port = getenv("VELLETOR_SIM_PORT");
		struct sockaddr_in at = { .sin_family = AF_INET, .sin_port = htons(port && *port ? atoi(port) : 52399) };
		at.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
		sim = socket(AF_INET, SOCK_STREAM, 0);
		if (sim < 0 || connect(sim, (struct sockaddr *)&at, sizeof at) != 0)
			return -1;
	}
	if (send(sim, request, strlen(request), MSG_NOSIGNAL) != (ssize_t)strlen(request))
		return -1;
	while (got + 1 < size) {
		if (recv(sim, reply + got, 1, 0) != 1)
			return -1;
		if (reply[got] == '\n')
			break;
		got++;
	}
	reply[got] = 0;
	return 0;
}

/* Sends one request line and reads the reply line; a broken connection (the stand-in restarted) is
 * opened again once. Returns 0 when the stand-in answered without ERR. */
static int ask(char *reply, size_t size, const char *format, ...)
{
	char request[1024];
	int result;
	va_list args;
	va_start(args, format);
	vsnprintf(request, sizeof request, format, args);
	va_end(args);
	pthread_mutex_lock(&lock);
	result = exchange(request, reply, size);
	if (result != 0) {
		if (sim >= 0)
			close(sim);
		sim = -1;
		result = exchange(request, reply, size);
	}
	pthread_mutex_unlock(&lock);
	return result == 0 && strncmp(reply, "ERR", 3) != 0 ? 0 : -1;
}

unsigned int LJWUSB_GetDevCount(usb_guid *guid)
{
	char reply[64];
	return ask(reply, sizeof reply, "COUNT %u\n", guid->data1) == 0 ? (unsigned int)atoi(reply) : 0;
}

int LJWUSB_GetDevicePath(unsigned int devNum, usb_guid *guid, char *devPath)
{
	char reply[260];
	if (ask(reply, sizeof reply, "PATH %u %u\n", guid->data1, devNum) != 0)
		return 0;
	snprintf(devPath, 260, "%s", reply);
	return 1;
}

int LJWUSB_OpenDevice(unsigned int devNum, usb_guid *guid, char *devPath, int *hDev)
{
	char reply[300];
	int handle = 0;
	if (ask(reply, sizeof reply, "OPEN %u %u\n", guid->data1, devNum) != 0 || sscanf(reply, "%d %259s", &handle, devPath) != 2)
		return 0;
	*hDev = handle;
	return handle;
}

unsigned char LJWUSB_PipeOpenPath(int usbHandle, unsigned int pipe, int flags)
{
	return (unsigned char)(pipe + 1);
}

int LJWUSB_PipeWriteTimeout(int usbHandle, unsigned char pipe, const unsigned char *buffer, unsigned int count, unsigned int *written, unsigned int timeout)
{
	char request[1024], reply[64];
	unsigned int i;
	if (count > 400)
		return 0;
	for (i = 0; i < count; i++)
		sprintf(request + 2 * i, "%02X", buffer[i]);
	if (ask(reply, sizeof reply, "WRITE %d %s\n", usbHandle, request) != 0)
		return 0;
	*written = count;
	return 1;
}

int LJWUSB_PipeReadTimeout(int usbHandle, unsigned char pipe, unsigned char *buffer, unsigned int count, unsigned int *read, unsigned int timeout)
{
	char reply[1024];
	unsigned int i, byte;
	if (ask(reply, sizeof reply, "READ %d\n", usbHandle) != 0)
		return 0;
	for (i = 0; i < count && i < strlen(reply) / 2 && sscanf(reply + 2 * i, "%2x", &byte) == 1; i++)
		buffer[i] = (unsigned char)byte;
	*read = i;
	return 1;
}

int LJWUSB_Free(int usbHandle, int *hDev)
{
	char reply[64];
	return ask(reply, sizeof reply, "FREE %d\n", usbHandle) == 0;
}
