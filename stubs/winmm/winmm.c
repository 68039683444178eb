/* Stand-in for winmm.dll and its MIDI output devices: the files named in WINMM_MIDI_OUT, separated by ':'.
   The default device is the first; a short message sent to it is appended to its file, low byte first. */
#include <fcntl.h>
#include <libgen.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum MidiError {
	MMSYSERR_NOERROR = 0,
	MMSYSERR_BADDEVICEID = 2,
	MMSYSERR_ALLOCATED = 4,
	MMSYSERR_INVALHANDLE = 5,
	MMSYSERR_INVALPARAM = 11,
	MIDIERR_NODEVICE = 68,
};

typedef struct {
	short wMid, wPid;
	int vDriverVersion;
	char szPname[32];
	short wTechnology, wVoices, wNotes, wChannelMask;
	int dwSupport;
} MIDIOUTCAPS;

// The open device's file descriptor, -1 while the device is free; its address is the handle, pointer-sized.
static int OpenDevice = -1;

// Copies the path of device Id into Path, where there is one, and returns the number of devices.
static int FindDevice(int Id, char *Path) {
	char *List = strdup(getenv("WINMM_MIDI_OUT") ? getenv("WINMM_MIDI_OUT") : "");
	int Count = 0;
	for (char *Name = strtok(List, ":"); Name; Name = strtok(NULL, ":")) {
		if (Count++ == Id) {
			snprintf(Path, PATH_MAX, "%s", Name);
		}
	}
	free(List);
	return Count;
}

short midiOutGetNumDevs(void) {
	return FindDevice(-1, NULL);
}

int midiOutGetDevCapsA(int DeviceId, MIDIOUTCAPS *Caps, int Size) {
	char Path[PATH_MAX];
	if (Size != sizeof(MIDIOUTCAPS)) {
		return MMSYSERR_INVALPARAM;
	}
	if (DeviceId < 0 || DeviceId >= FindDevice(DeviceId, Path)) {
		return MMSYSERR_BADDEVICEID;
	}
	memset(Caps, 0, Size);
	strncpy(Caps->szPname, basename(Path), sizeof(Caps->szPname) - 1);
	return MMSYSERR_NOERROR;
}

// Opens the default device, whatever the ID.
int midiOutOpen(intptr_t *Handle, int DeviceId, intptr_t Callback, intptr_t Instance, int Flags) {
	char Path[PATH_MAX];
	if (FindDevice(0, Path) == 0) {
		return MIDIERR_NODEVICE;
	}
	if (OpenDevice != -1) {
		return MMSYSERR_ALLOCATED;
	}
	OpenDevice = open(Path, O_WRONLY | O_CREAT | O_APPEND, 0644);
	if (OpenDevice == -1) {
		return MIDIERR_NODEVICE;
	}
	*Handle = (intptr_t)&OpenDevice;
	return MMSYSERR_NOERROR;
}

int midiOutShortMsg(intptr_t Handle, int Message) {
	unsigned char Bytes[] = { Message, Message >> 8, Message >> 16 };
	int Status = Message & 0xF0;
	if (OpenDevice == -1 || Handle != (intptr_t)&OpenDevice) {
		return MMSYSERR_INVALHANDLE;
	}
	// PatchChange and ChannelAfterTouch have one data byte, the other messages two.
	write(OpenDevice, Bytes, Status == 0xC0 || Status == 0xD0 ? 2 : 3);
	return MMSYSERR_NOERROR;
}

int midiOutClose(intptr_t Handle) {
	if (OpenDevice == -1 || Handle != (intptr_t)&OpenDevice) {
		return MMSYSERR_INVALHANDLE;
	}
	close(OpenDevice);
	OpenDevice = -1;
	return MMSYSERR_NOERROR;
}
