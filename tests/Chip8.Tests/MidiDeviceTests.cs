/*
 * Checks MidiDevice against a device list set through WINMM_MIDI_OUT, where each name is a file in
 * a new temporary folder that receives the bytes sent. Tests cover listing, message packing,
 * closing by finalizer and failed-open messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
namespace Chip8 {
	public class MidiDeviceTests {
		// Environment.SetEnvironmentVariable does not reach the stand-in's getenv.
		[DllImport("libc")]
		private static extern int setenv(string Name, string Value, int Overwrite);

		// The tests share the stand-in's default device: each frees it first.
		public MidiDeviceTests() {
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		private static string[] UseDevices(params string[] Names) {
			var Folder = Directory.CreateTempSubdirectory().FullName;
			var Paths = Names.Select(Name => Path.Combine(Folder, Name)).ToArray();
			// Paths are joined with colons. With no names the value is empty, and opening then
			// fails with MIDIERR_NODEVICE.
			setenv("WINMM_MIDI_OUT", string.Join(":", Paths), 1);
			return Paths;
		}

		[Fact]
		public void ListsTheDevices() {
			UseDevices("first.mid", "second.mid");
			var Device = new MidiDevice();
			Assert.Equal(2, Device.DeviceCount);
			Assert.Equal(new[] { "first.mid", "second.mid" }, Device.Devices.Select(Caps => Caps.szPname));
		}

		[Fact]
		public void SendsEachFormPacked() {
			var Paths = UseDevices("out.mid");
			var Device = new MidiDevice();
			Device.SendMidiMessage(MidiDevice.MidiMessage.KeyPress, 1, 60, 100);
			Device.SendMidiMessage(MidiDevice.MidiMessage.PatchChange, 2, 5);
			Device.SendMidiMessage(MidiDevice.MidiMessage.KeyRelease, 3);
			// The status byte is the form ORed with the channel: 0x91, 0xC2, 0x83. 60 and 100
			// appear as 0x3C and 0x64, the patch change sends one data byte, and the release's
			// omitted values write as two zeros.
			Assert.Equal(new byte[] { 0x91, 0x3C, 0x64, 0xC2, 0x05, 0x83, 0x00, 0x00 }, File.ReadAllBytes(Paths[0]));
		}

		[Fact]
		public void FinalizingClosesTheDevice() {
			UseDevices("out.mid");
			OpenAndDrop();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			// This open succeeds only if the finalizer closed the dropped device, since a held
			// device is refused as allocated.
			new MidiDevice();
		}

		[Fact]
		public void FailedOpenThrowsAndLeavesTheProcessRunning() {
			UseDevices();
			Assert.Equal("Opening MIDI device failed with error MIDIERR_NODEVICE", Assert.Throws<Exception>(() => new MidiDevice()).Message);
			UseDevices("out.mid");
			var Device = new MidiDevice();
			Assert.Equal("Opening MIDI device failed with error MMSYSERR_ALLOCATED", Assert.Throws<Exception>(() => new MidiDevice()).Message);
			// Frees the held device so later tests can open it.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		// A method of its own, so that a Debug build does not keep the device alive.
		private static void OpenAndDrop() {
			new MidiDevice();
		}
	}
}
