/*
 * Tests of the controller and detector classes, driven through the controller lines written to a
 * temp file named by SLIMDX_JOYSTICKS. Each test attaches lines, builds controllers from the
 * listed devices, then rewrites the file between assertions to move axes or unplug devices. The
 * file and the variable are process-wide, so each attach changes what every existing controller
 * reads next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SlimDX.DirectInput;
using Xunit;

namespace Calbetra.Tests
{
    public class CalbetraTests
    {
        /// <summary>
        /// Instance GUIDs; the order of lines sets the order of devices and controllers.
        /// </summary>
        private const string FIRST = "4a1c8f7e-0000-4000-8000-000000000001";
        private const string SECOND = "4a1c8f7e-0000-4000-8000-000000000002";
        /// <summary>
        /// Both axes at raw 32767, which the -1000..1000 range the asserts expect scales to -1:
        /// -1000 + 2000*32767/65535 = -1000 + 999.
        /// </summary>
        private const string REST = " X=32767 Y=32767";

        private DirectInput _dinput = new DirectInput();

        /// <summary>
        /// Overwrites one fixed temp file; since lines are reread on every enumeration and poll,
        /// controllers already built see the change without being rebuilt.
        /// </summary>
        private static void attach(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "calbetra-joysticks.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("SLIMDX_JOYSTICKS", path);
        }

        /// <summary>
        /// Keeps the first device at rest and pumps the Windows message queue for about half a
        /// second (100 × 5 ms), so work run from that queue can sample the new raw value.
        /// </summary>
        private static void moveSecondY(int raw)
        {
            attach(FIRST + REST, SECOND + " X=32767 Y=" + raw);
            for (int i = 0; i < 100; i++)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        private IList<DeviceInstance> attached()
        {
            return _dinput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly);
        }

        private List<GameControllerObject> controllers()
        {
            List<GameControllerObject> controllers = new List<GameControllerObject>();
            foreach (DeviceInstance device in attached())
            {
                controllers.Add(new GameControllerObject(_dinput, device.InstanceGuid, null));
            }
            return controllers;
        }

        [Fact]
        public void axisValuesAreScaledInTheLinesOrderWithSlidersLast()
        {
            // The second line lists Slider before X, yet its values come out as X then slider, so
            // sliders go after the axes whatever the line order.
            attach(FIRST + " X=0 Y=65535 RotationZ=32767 Slider=65535", SECOND + " Slider=0 X=65535");
            List<GameControllerObject> list = controllers();

            List<int> first = list[0].getAxisValues();
            Assert.Equal(new int[] { -1000, 1000 }, first.GetRange(0, 2));
            // RotationZ at raw 32767 scales to -1, not 0, because the scaling truncates, hence the
            // range check.
            Assert.InRange(first[2], -1, 1);
            Assert.Equal(1000, first[3]);
            Assert.Equal(new int[] { 1000, -1000 }, list[1].getAxisValues());
        }

        [Fact]
        public void calibratingAgainAtANewRestReadsZero()
        {
            // Raw 39321 scales to exactly 200: -1000 + 2000*39321/65535 = -1000 + 1200.
            attach(FIRST + " X=39321 Slider=39321");
            GameControllerObject controller = controllers()[0];
            Assert.Equal(200, controller.getAxisValues()[0]);
            controller.calibrateAxis(0);
            controller.calibrateAxis(1);
            Assert.Equal(new int[] { 0, 0 }, controller.getAxisValues());

            // Raw 52428 scales to 600 (-1000 + 1600); the earlier calibration at 200 leaves 400
            // until the axis is calibrated again.
            attach(FIRST + " X=52428");
            Assert.Equal(400, controller.getAxisValues()[0]);
            controller.calibrateAxis(0);
            Assert.Equal(0, controller.getAxisValues()[0]);
        }

        [Fact]
        public void unpluggingAndPluggingBackDispatchOnceEach()
        {
            attach(FIRST + REST);
            GameControllerObject controller = controllers()[0];
            List<string> dispatched = new List<string>();
            controller.addCallback(GameControllerObject.ON_UNPLUGGED, delegate { dispatched.Add("unplugged"); });
            controller.addCallback(GameControllerObject.ON_PLUGGED_BACK, delegate { dispatched.Add("plugged back"); });

            // The first device vanishes; it is checked twice so that the expected single
            // "unplugged" entry shows the callback fires on the change, not on every check.
            attach(SECOND + REST);
            Assert.False(controller.checkIfIsInPluggedList(attached()));
            Assert.False(controller.checkIfIsInPluggedList(attached()));
            Assert.False(controller.isPlugged);
            attach(SECOND + REST, FIRST + REST);
            Assert.True(controller.checkIfIsInPluggedList(attached()));
            Assert.True(controller.isPlugged);
            Assert.Equal(new string[] { "unplugged", "plugged back" }, dispatched);
        }

        [Fact]
        public void detectorFindsTheMovedAxisItsFirstEndAndItsRest()
        {
            attach(FIRST + REST, SECOND + REST);
            List<GameControllerObject> list = controllers();
            ControlDetector detector = new ControlDetector(list);
            detector.startMonitoring();
            // Only the second device's Y moves, to both ends and then to 39321, which scales to
            // the expected zero_value of 200.
            moveSecondY(0);
            moveSecondY(65535);
            moveSecondY(39321);

            Assert.True(detector.finishAnalyseMonitoring());
            Assert.Equal(1, detector.max_difference_value_index);
            Assert.Same(list[1], detector.max_difference_device);
            Assert.Equal(1, detector.multiplier);
            Assert.Equal(200, detector.zero_value);
        }

        [Fact]
        public void detectorFindsNothingUnmovedOrCancelled()
        {
            attach(FIRST + REST, SECOND + REST);
            ControlDetector detector = new ControlDetector(controllers());
            detector.startMonitoring();
            // Raw 32767 equals the rest value, so nothing has moved.
            moveSecondY(32767);
            Assert.False(detector.finishAnalyseMonitoring());

            detector.startMonitoring();
            moveSecondY(0);
            moveSecondY(65535);
            // Movements made after cancel, and before cancel, must not produce a result.
            detector.cancel();
            moveSecondY(0);
            moveSecondY(65535);
            Assert.False(detector.finishAnalyseMonitoring());
        }
    }
}
