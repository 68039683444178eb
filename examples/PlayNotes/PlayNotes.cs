/*
 * Opens a MIDI output device, prints each reported device name, then plays every command-line note
 * number; a failed open exits with 1.
 */
using System;
using System.Linq;
namespace Chip8 {
	class PlayNotes {
		static int Main(string[] Args) {
			MidiDevice Device;
			try {
				Device = new MidiDevice();
			} catch (Exception Error) {
				Console.WriteLine(Error.Message);
				return 1;
			}
			foreach (var Caps in Device.Devices) {
				Console.WriteLine(Caps.szPname);
			}
			foreach (var Note in Args.Select(int.Parse)) {
				// Each note is pressed at velocity 100 and released at once.
				Device.SendMidiMessage(MidiDevice.MidiMessage.KeyPress, 0, Note, 100);
				Device.SendMidiMessage(MidiDevice.MidiMessage.KeyRelease, 0, Note);
			}
			return 0;
		}
	}
}
