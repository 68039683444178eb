/*
 * Wraps the Windows winmm MIDI output API. Construction first lists the output devices into
 * Devices, then opens one output handle that every SendMidiMessage call writes to. The shorter
 * overloads pass zero for the missing data bytes and call the four-argument version, which packs
 * the message into one int. The finalizer closes the handle; if opening fails, finalization is
 * suppressed and the constructor throws.
 */
using System;
using System.Runtime.InteropServices;
namespace Chip8 {
	class MidiDevice {
		/// <summary>
		/// Sequential layout makes the marshaller fill the fields in native order; szPname is a
		/// fixed inline buffer of MAXPNAMELEN characters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
      public struct MIDIOUTCAPS
      {
         internal short wMid;
         internal short wPid;
         internal int vDriverVersion;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAXPNAMELEN)]
         internal string szPname;
         internal short wTechnology;
         internal short wVoices;
         internal short wNotes;
         internal short wChannelMask;
         internal int dwSupport;
      };

      const int MAXPNAMELEN = 32;
      const int MMSYSERR_BASE = 0;
      const int MIDIERR_BASE = 64;

      public enum MidiMessage:int {
			KeyRelease = 0x80,
			KeyPress   = 0x90,
			KeyAfterTouch = 0xA0,
			ControlChange = 0xB0,
			PatchChange   = 0xC0,
			ChannelAfterTouch = 0xD0,
			PitchWheelChange = 0xE0,
		}

		public enum MidiError:int {
			MMSYSERR_NOERROR	= 0,
			MIDIERR_NODEVICE = MIDIERR_BASE+4,
			MMSYSERR_ALLOCATED = MMSYSERR_BASE+4,
			MMSYSERR_BADDEVICEID = MMSYSERR_BASE+2,
			MMSYSERR_INVALPARAM = MMSYSERR_BASE+11,
			MMSYSERR_NOMEM = MMSYSERR_BASE+7,
			MIDIERR_STILLPLAYING = MIDIERR_BASE+1,
			MMSYSERR_INVALHANDLE = MMSYSERR_BASE+5,
			MMSYSERR_BADERRNUM = MMSYSERR_BASE+9,
		}

		[DllImport("winmm.dll")]
		private static extern MidiError midiOutOpen(ref IntPtr lphMidiOut, int uDeviceID, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);
		[DllImport("winmm.dll")]
		private static extern MidiError midiOutClose(IntPtr hMidiOut);
		[DllImport("winmm.dll")]
		private static extern MidiError midiOutShortMsg(IntPtr hMidiOut, int dwMsg);
		[DllImport("winmm.dll", EntryPoint = "midiOutGetDevCapsA")]
		private static extern MidiError midiOutGetDevCaps(int uDeviceID, ref MIDIOUTCAPS lpCaps, int uSize);
		[DllImport("winmm.dll")]
		private static extern Int16 midiOutGetNumDevs();

		public readonly MIDIOUTCAPS[] Devices;
		/// <summary>
		/// Set by midiOutOpen in the constructor and then used by SendMidiMessage and the
		/// finalizer.
		/// </summary>
		private IntPtr MidiHandle = -1;

		public int DeviceCount = -1;

		public MidiDevice() {
			DeviceCount = midiOutGetNumDevs();
			Devices = new MIDIOUTCAPS[DeviceCount];
			for (var i = 0; i < DeviceCount; i++) {
				Devices[i] = new MIDIOUTCAPS();
				// The struct's marshalled size is passed so the native call knows how many bytes
				// it may fill.
				midiOutGetDevCaps(i, ref Devices[i], Marshal.SizeOf(Devices[i]));
			}

			// Device ID -1 selects the MIDI mapper and no callback is registered.
			var Result = midiOutOpen(ref MidiHandle, -1, 0, 0, 0);
			if (Result != MidiError.MMSYSERR_NOERROR) {
				// Stops the finalizer from calling midiOutClose on a handle that was never opened.
				GC.SuppressFinalize(this);
				throw new Exception("Opening MIDI device failed with error " + Result);
			}
		}

		public void SendMidiMessage(MidiMessage Type, int Channel) {
			SendMidiMessage(Type, Channel, 0, 0);
		}

		public void SendMidiMessage(MidiMessage Type, int Channel, int DataByte1) {
			SendMidiMessage(Type, Channel, DataByte1, 0);
		}

		public void SendMidiMessage(MidiMessage Type, int Channel, int DataByte1, int DataByte2) {
			// Status and channel share the low byte, then come the data bytes: KeyPress, channel
			// 1, note 60, velocity 100 gives 0x91 | 0x3C00 | 0x640000 = 0x643C91.
			var Value = (int)Type | Channel | DataByte1 << 8 | DataByte2 << 16;
			var Result = midiOutShortMsg(MidiHandle, Value);
			if (Result != MidiError.MMSYSERR_NOERROR) {
				throw new Exception("Could not send MIDI message: " + Result);
			}
		}

		/// <summary>
		/// Runs when the garbage collector reclaims the object and releases the handle opened in
		/// the constructor.
		/// </summary>
		~MidiDevice() {
			var Result = midiOutClose(MidiHandle);
			if (Result != MidiError.MMSYSERR_NOERROR) {
				throw new Exception("Closing MIDI device failed with error " + Result);
			}
		}
	}
}
