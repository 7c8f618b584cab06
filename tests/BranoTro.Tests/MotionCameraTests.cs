/*
 * Drives the stage, focus motor and camera command processors on simulated devices through a
 * shared Instrument test helper, one fresh instrument per test. Each test creates a processor with
 * the instrument and its InstrumentData, and registers it with Add for its CONTROL_* range; Add
 * returns it typed for direct checks. Commands then go in through Send, and the test checks the
 * reply's command ID and status code and reads the device state back from the processor. Only the
 * camera test uses the per-test temporary folder, where it saves the image that the simulated
 * camera then serves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BranoTro.Common;
using BranoTro.Focus;
using BranoTro.MessagingInterfaces;
using BranoTro.SolmetoCamera;
using BranoTro.XYZStage;
using BrineTo.DataModel;
using Unity;
using Xunit;
using Instrument = BranoTro.Tests.DevicesTests.Instrument;

namespace BranoTro.Tests
{
    /// <summary>
    /// The focus motor, XYZ stage and camera on simulated devices, driven the way InstrumentControl
    /// drives them: each command processor is created with the instrument and its InstrumentData,
    /// given its CONTROL_* command range, replies go back through the instrument's callback
    /// (EnableWCFCallback), and commands are routed to the processor whose range holds the ID.
    /// </summary>
    public class MotionCameraTests : IDisposable
    {
        /// <summary>
        /// Builds a parameter's string key from its ID, so requests and replies are read and
        /// written through the same ApiConstants table.
        /// </summary>
        private static string Key(ParamsId id) => ApiConstants.apiKeys[id];

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, created in
        /// the constructor and deleted in Dispose.
        /// </summary>
        private readonly string _folder;

        public MotionCameraTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), "MotionCameraTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // An IOException during cleanup is swallowed so a leftover file does not fail a test
            // that already passed; other exceptions still surface.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void Stage_HomesThenMovesAxisAndPoint_AndReadsPositionsBack()
        {
            var ins = new Instrument("xyzstage", "clamp");
            // Registering with the CONTROL_ZABERMOTOR range routes the XYZ_STAGE commands below to
            // this processor, and the typed return gives direct access to the stage.
            var stage = ins.Add(new XYZStageControl(ins, ins.Data), CommandType.CONTROL_ZABERMOTOR_START, CommandType.CONTROL_ZABERMOTOR_END);
            Assert.IsType<SimulatedXYZStage>(stage.XYZStage);

            // The stage is initialized before homing; the home reply carries its own _RESPONSE
            // command ID, which is checked apart from the status.
            Assert.Equal(StatusCode.SUCCESS, ins.Send(new CommandMessage(CommandType.XYZ_STAGE_INITIALIZE)).CommandStatusCode);
            var home = ins.Send(new CommandMessage(CommandType.XYZ_STAGE_HOME_ALL_DEVICES));
            Assert.Equal((int)CommandType.XYZ_STAGE_HOME_ALL_DEVICES_RESPONSE, home.CommandID);
            Assert.Equal(StatusCode.SUCCESS, home.CommandStatusCode);

            var move = new CommandMessage(CommandType.XYZ_STAGE_MOVE_TO_POSTION);
            // An absolute move of Y to 12.5; the reply echoes the reached position as text, parsed
            // with the invariant culture so a comma-decimal locale would not misread it.
            move.CommandParams[Key(ParamsId.MOVEMENT_TYPE)] = "ABSOLUTE";
            move.CommandParams[Key(ParamsId.AXIS)] = "Y";
            move.CommandParams[Key(ParamsId.POSITION)] = "12.5";
            var moved = ins.Send(move);
            Assert.Equal(StatusCode.SUCCESS, moved.CommandStatusCode);
            Assert.Equal(12.5, double.Parse(moved.CommandParams[Key(ParamsId.POSITION)], CultureInfo.InvariantCulture));

            var point = new CommandMessage(CommandType.XYZ_STAGE_MOVE_TO_POINT3D_POSITION);
            // The target travels as JSON of a Point3D; each axis is then read from the stage
            // itself rather than from the reply: X 3, Y 4.5, Z -1.
            point.CommandParams[Key(ParamsId.POINT_POSITION)] = Serialization.ToJson(new Point3D(3, 4.5, -1));
            Assert.Equal(StatusCode.SUCCESS, ins.Send(point).CommandStatusCode);
            Assert.Equal(3.0, stage.XYZStage.GetAxisPosition(InstrumentAxis.X));
            Assert.Equal(4.5, stage.XYZStage.GetAxisPosition(InstrumentAxis.Y));
            Assert.Equal(-1.0, stage.XYZStage.GetAxisPosition(InstrumentAxis.Z));

            // Homing again brings every axis back to zero.
            ins.Send(new CommandMessage(CommandType.XYZ_STAGE_HOME_ALL_DEVICES));
            Assert.Equal(0.0, stage.XYZStage.CurrentPosition.X);
            Assert.Equal(0.0, stage.XYZStage.CurrentPosition.Y);
            Assert.Equal(0.0, stage.XYZStage.CurrentPosition.Z);
        }

        [Fact]
        public void Stage_RelativeAxisMove_MovesByTheDistance()
        {
            var ins = new Instrument("xyzstage", "clamp");
            var stage = ins.Add(new XYZStageControl(ins, ins.Data), CommandType.CONTROL_ZABERMOTOR_START, CommandType.CONTROL_ZABERMOTOR_END);
            // Y is set to 5 directly on the stage, outside the command path, so the relative move
            // of 2 has a known start: 5 + 2 = 7.
            stage.XYZStage.Move(InstrumentAxis.Y, 5);

            var move = new CommandMessage(CommandType.XYZ_STAGE_MOVE_TO_POSTION);
            move.CommandParams[Key(ParamsId.MOVEMENT_TYPE)] = "Relative";
            move.CommandParams[Key(ParamsId.AXIS)] = "Y";
            move.CommandParams[Key(ParamsId.POSITION)] = "2";

            Assert.Equal(StatusCode.SUCCESS, ins.Send(move).CommandStatusCode);
            Assert.Equal(7.0, stage.XYZStage.GetAxisPosition(InstrumentAxis.Y));
        }

        [Fact]
        public void Stage_MoveToMaxAndStringCommand_WorkOnTheSimulatedStage()
        {
            var ins = new Instrument("xyzstage", "clamp");
            ins.Add(new XYZStageControl(ins, ins.Data), CommandType.CONTROL_ZABERMOTOR_START, CommandType.CONTROL_ZABERMOTOR_END);

            var max = new CommandMessage(CommandType.XYZ_STAGE_MOVE_TO_MAX_POSTION);
            // Device 2 is sent to its maximum; the reply echoes the device ID, and its position
            // must differ from the -1 that a failed stage reply carries.
            max.CommandParams[Key(ParamsId.DEVICE_ID)] = "2";
            var maxReply = ins.Send(max);
            Assert.Equal(StatusCode.SUCCESS, maxReply.CommandStatusCode);
            Assert.Equal("2", maxReply.CommandParams[Key(ParamsId.DEVICE_ID)]);
            Assert.NotEqual("-1", maxReply.CommandParams[Key(ParamsId.POSITION)]);

            var text = new CommandMessage(CommandType.XYZ_STAGE_SEND_STRING_COMMAND);
            // A raw command string is passed through to the stage; the test checks only that the
            // reply is SUCCESS.
            text.CommandParams[Key(ParamsId.XYZSTAGE_COMMAND)] = "/1 home";
            Assert.Equal(StatusCode.SUCCESS, ins.Send(text).CommandStatusCode);
        }

        [Fact]
        public void Stage_UnknownAxisName_RepliesFailedWithoutMoving()
        {
            var ins = new Instrument("xyzstage", "clamp");
            var stage = ins.Add(new XYZStageControl(ins, ins.Data), CommandType.CONTROL_ZABERMOTOR_START, CommandType.CONTROL_ZABERMOTOR_END);

            var move = new CommandMessage(CommandType.XYZ_STAGE_MOVE_TO_POSTION);
            // No movement type is given and W names no axis, so the move cannot be carried out.
            move.CommandParams[Key(ParamsId.AXIS)] = "W";
            move.CommandParams[Key(ParamsId.POSITION)] = "7";
            var reply = ins.Send(move);

            Assert.Equal(StatusCode.FAILED, reply.CommandStatusCode);
            // A failed reply reports position -1, and X stays at 0, showing nothing moved.
            Assert.Equal("-1", reply.CommandParams[Key(ParamsId.POSITION)]);
            Assert.Equal(0.0, stage.XYZStage.CurrentPosition.X);
        }

        [Fact]
        public void Focus_OpensHomesAndMoves_AndReadsPositionBack()
        {
            var ins = new Instrument("focus");
            var focus = ins.Add(new FocusControl(ins, ins.Data), CommandType.CONTROL_FOCUSMOTOR_START, CommandType.CONTROL_FOCUSMOTOR_END);
            Assert.IsType<SimulatedFocus>(focus.FocusMotor);

            // The focus processor answers with COMPLETED_OK, where the stage uses SUCCESS and the
            // camera OK, so each processor is checked against its own code.
            Assert.Equal(StatusCode.COMPLETED_OK, ins.Send(new CommandMessage(CommandType.CT_OPEN_FS)).CommandStatusCode);
            Assert.True(focus.IsConnectionOK);
            Assert.Equal(StatusCode.COMPLETED_OK, ins.Send(new CommandMessage(CommandType.CT_HOME_FS)).CommandStatusCode);

            var move = new CommandMessage(CommandType.CT_MOVE_FS);
            move.CommandParams[Key(ParamsId.MovementTargetPosition)] = "1.25";
            move.CommandParams[Key(ParamsId.MovementType)] = "Absolute";
            move.CommandParams[Key(ParamsId.MovementSpeed)] = "3";
            var moved = ins.Send(move);
            Assert.Equal((int)CommandType.CT_MOVE_FS_COMPLETE, moved.CommandID);
            Assert.Equal(StatusCode.COMPLETED_OK, moved.CommandStatusCode);
            // Position is compared to six decimal places, tolerating rounding in the double; speed
            // is compared exactly.
            Assert.Equal(1.25, focus.FocusMotor.CurrPosition, 6);
            Assert.Equal(3.0, focus.FocusMotor.Speed);

            // Any other movement type is an offset from where the motor is.
            var by = new CommandMessage(CommandType.CT_MOVE_FS);
            by.CommandParams[Key(ParamsId.MovementTargetPosition)] = "-0.5";
            by.CommandParams[Key(ParamsId.MovementType)] = "Relative";
            ins.Send(by);
            // Traced offset: 1.25 + (-0.5) = 0.75.
            Assert.Equal(0.75, focus.FocusMotor.CurrPosition, 6);
        }

        [Fact]
        public void Focus_MoveWithoutTarget_RepliesBadRequestAndStays()
        {
            var ins = new Instrument("focus");
            var focus = ins.Add(new FocusControl(ins, ins.Data), CommandType.CONTROL_FOCUSMOTOR_START, CommandType.CONTROL_FOCUSMOTOR_END);
            ins.Send(new CommandMessage(CommandType.CT_OPEN_FS));

            var move = new CommandMessage(CommandType.CT_MOVE_FS);
            // Only the speed is set and no target position is given.
            move.CommandParams[Key(ParamsId.MovementSpeed)] = "3";
            var reply = ins.Send(move);

            Assert.Equal((int)CommandType.CT_MOVE_FS_COMPLETE, reply.CommandID);
            // The reply still comes as CT_MOVE_FS_COMPLETE but with BAD_REQUEST, and the motor
            // stays at 0.
            Assert.Equal(StatusCode.BAD_REQUEST, reply.CommandStatusCode);
            Assert.Equal(0.0, focus.FocusMotor.CurrPosition);
        }

        [Fact]
        public void Camera_SetsExposureAndGrabsTheSimulationImageFromTheConfiguredFolder()
        {
            // The stage stays real: the camera follows its own module's flag.
            var ins = new Instrument("camera");
            // A 4 by 3 image at one byte per pixel needs 12 bytes; values run 0, 20, ... 220, all
            // within a byte.
            var image = new CameraImage { ImageWidth = 4, ImageHeight = 3, PixelByteDepth = 1 };
            image.ImageData = Enumerable.Range(0, 12).Select(i => (byte)(i * 20)).ToArray();
            // Saved as a PNG in the test folder, this file is the one image listed for the
            // simulated camera below.
            Assert.True(image.SaveImageData(_folder, "ch1_bf.png"));
            var paths = ins.SystemConfig.Simulation.SimulatedCameraImagePaths;
            // These simulation paths are set on the instrument's SystemConfig before the
            // CameraControl is added; the grab below must return this file's pixels.
            paths.SimulationImageParentFolder = _folder;
            paths.SimulationImages = new List<LxImage>
            {
                new LxImage
                {
                    ImageFilename = "ch1_bf.png",
                    ChannelInfo = new ChannelInfo { Channel = 1, ChannelScanType = ScanType.PrescanIdentification, ChannelScanIndex = 1, CartridgeScanIndex = 1 },
                    CaptureMode = new ImagingModeEx { Name = ImagingModeName.Brightfield },
                },
            };

            var camera = ins.Add(new CameraControl(ins, ins.Data), CommandType.CONTROL_CAMERA_START, CommandType.CONTROL_CAMERA_END);
            Assert.IsType<SimulatedCamera>(camera.SolmetoCamera);
            Assert.Equal(StatusCode.OK, ins.Send(new CommandMessage(CommandType.INIT_CAMERA)).CommandStatusCode);

            // The current capture settings are copied and only the exposure changed, so the set
            // command sends all other values unchanged; the get command then reads 2500 back.
            var settings = new SolmetoCameraCaptureSettings(camera.SolmetoCamera.CaptureSettings) { ExposureTime = 2500 };
            var set = new CommandMessage(CommandType.SET_CAMERA_CAPTURE_SETTINGS);
            set.CommandParams[Key(ParamsId.PARAMS_VALUE)] = Serialization.ToJson(settings);
            Assert.Equal(StatusCode.OK, ins.Send(set).CommandStatusCode);
            var read = ins.Send(new CommandMessage(CommandType.GET_CAMERA_CAPTURE_SETTINGS));
            Assert.Equal(2500, Serialization.FromJson<SolmetoCameraCaptureSettings>(read.CommandParams[Key(ParamsId.PARAMS_VALUE)]).ExposureTime);

            // Clearing the recorded callbacks lets the Single lookup below see only what the grab
            // sends, not replies from the earlier commands.
            ins.Callbacks.Clear();
            var grab = ins.Send(new CommandMessage(CommandType.GRAB_ONE_IMAGE));
            Assert.Equal((int)CommandType.GRAB_ONE_IMAGE_DONE, grab.CommandID);
            Assert.Equal(StatusCode.OK, grab.CommandStatusCode);

            // The pixels arrive in a separate IMAGE_GRABED callback, not in the
            // GRAB_ONE_IMAGE_DONE reply; Single also requires exactly one such callback.
            var grabbed = ins.Callbacks.Single(c => c.CommandID == (int)CommandType.IMAGE_GRABED);
            // The raw bytes must match the saved image byte for byte, and the JSON description
            // must carry its 4 by 3 size and the 2500 exposure set above.
            Assert.Equal((byte[])image.ImageData, grabbed.CommandParamsByte[Key(ParamsId.PARAMS_IMAGE_DATA)]);
            var described = Serialization.FromJson<CameraImage>(grabbed.CommandParams[Key(ParamsId.PARAMS_CAMERA_IMAGE)]);
            Assert.Equal(4, described.ImageWidth);
            Assert.Equal(3, described.ImageHeight);
            Assert.Equal(2500.0, described.ExposureTime);
        }
    }
}
