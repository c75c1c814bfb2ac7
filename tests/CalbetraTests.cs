using System;
using System.Collections.Generic;
using System.IO;
using SlimDX.DirectInput;
using Xunit;

namespace Calbetra.Tests
{
    public class CalbetraTests
    {
        private const string FIRST = "4a1c8f7e-0000-4000-8000-000000000001";
        private const string SECOND = "4a1c8f7e-0000-4000-8000-000000000002";

        private DirectInput _dinput = new DirectInput();

        private static void attach(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "calbetra-joysticks.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("SLIMDX_JOYSTICKS", path);
        }

        private List<GameControllerObject> controllers()
        {
            List<GameControllerObject> controllers = new List<GameControllerObject>();
            foreach (DeviceInstance device in _dinput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly))
            {
                controllers.Add(new GameControllerObject(_dinput, device.InstanceGuid, null));
            }
            return controllers;
        }

        [Fact]
        public void axisValuesAreScaledInTheLinesOrderWithSlidersLast()
        {
            attach(FIRST + " X=0 Y=65535 RotationZ=32767 Slider=65535", SECOND + " Slider=0 X=65535");
            List<GameControllerObject> list = controllers();

            List<int> first = list[0].getAxisValues();
            Assert.Equal(new int[] { -1000, 1000 }, first.GetRange(0, 2));
            Assert.InRange(first[2], -1, 1);
            Assert.Equal(1000, first[3]);
            Assert.Equal(new int[] { 1000, -1000 }, list[1].getAxisValues());
        }

        [Fact]
        public void calibratingAgainAtANewRestReadsZero()
        {
            attach(FIRST + " X=39321");
            GameControllerObject controller = controllers()[0];
            Assert.Equal(200, controller.getAxisValues()[0]);
            controller.calibrateAxis(0);
            Assert.Equal(0, controller.getAxisValues()[0]);

            attach(FIRST + " X=52428");
            Assert.Equal(400, controller.getAxisValues()[0]);
            controller.calibrateAxis(0);
            Assert.Equal(0, controller.getAxisValues()[0]);
        }

        [Fact]
        public void unpluggingAndPluggingBackDispatchOnceEach()
        {
            attach(FIRST + " X=32767");
            GameControllerObject controller = controllers()[0];
            List<string> dispatched = new List<string>();
            controller.addCallback(GameControllerObject.ON_UNPLUGGED, delegate { dispatched.Add("unplugged"); });
            controller.addCallback(GameControllerObject.ON_PLUGGED_BACK, delegate { dispatched.Add("plugged back"); });

            attach(SECOND + " X=32767");
            Assert.False(controller.checkIfIsInPluggedList(_dinput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly)));
            Assert.False(controller.checkIfIsInPluggedList(_dinput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly)));
            Assert.False(controller.isPlugged);
            attach(SECOND + " X=32767", FIRST + " X=32767");
            Assert.True(controller.checkIfIsInPluggedList(_dinput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly)));
            Assert.True(controller.isPlugged);
            Assert.Equal(new string[] { "unplugged", "plugged back" }, dispatched);
        }
    }
}
