using System;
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
			foreach (var Note in Args) {
				Device.SendMidiMessage(MidiDevice.MidiMessage.KeyPress, 0, int.Parse(Note), 100);
				Device.SendMidiMessage(MidiDevice.MidiMessage.KeyRelease, 0, int.Parse(Note));
			}
			return 0;
		}
	}
}
