using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalriTix.Core;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>Routes, the boot script and the controller chord (nothing here calls user32 or XInput).</summary>
    public class InputTests
    {
        const int VK_W = 0x57;

        [Fact]
        public void SavedRouteLoadsWithItsEvents()
        {
            string dir = Path.Combine(Path.GetTempPath(), "galritix-input-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var route = new Route
                {
                    Name = "Bridge walk",
                    LengthMs = 4200.5,
                    Events = new List<InputEvent>
                    {
                        new InputEvent {T = 0.25, Kind = InputKind.Key, A = VK_W, B = 1},
                        new InputEvent {T = 12.5, Kind = InputKind.MouseMove, A = -37, B = 4},
                        new InputEvent {T = 900, Kind = InputKind.Key, A = 0x25, B = 1, Extended = true},
                        new InputEvent {T = 1500.75, Kind = InputKind.MouseButton, A = 1, B = 1},
                        new InputEvent {T = 1600, Kind = InputKind.Wheel, A = -1},
                        new InputEvent {T = 4100, Kind = InputKind.Key, A = VK_W, B = 0},
                    },
                };
                // A click whose down and up fell in the same millisecond, amid enough moves that the
                // sort isn't a plain insertion sort: it loads in the file's order, down first.
                for (int i = 0; i < 16; i++)
                    route.Events.Insert(2 + i, new InputEvent {T = 100 + i * 40, Kind = InputKind.MouseMove, A = i});
                route.Events.InsertRange(10, new[] {new InputEvent {T = 400, Kind = InputKind.MouseButton, A = 1, B = 1},
                                                    new InputEvent {T = 400, Kind = InputKind.MouseButton, A = 1, B = 0}});
                // Stored the way MainForm stores a recording.
                string file = Path.Combine(dir, Fmt.SafeFile(route.Name, 60) + ".route");
                route.Save(file);

                var back = Route.Load(file);
                Assert.Equal("Bridge walk", back.Name);
                Assert.Equal(4200.5, back.LengthMs);
                Assert.Equal(route.Events, back.Events);

                // A file that isn't a route throws, so Setup lists it by its file name.
                File.WriteAllText(Path.Combine(dir, "broken.route"), "{\"Name\": \"x\"");
                Assert.ThrowsAny<Exception>(() => Route.Load(Path.Combine(dir, "broken.route")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void CameraPanTurnsAtThePanSpeedWithoutKeys()
        {
            var cfg = new AppConfig();
            var pan = Route.Pan(new RunOptions().DurationSeconds, cfg.PanCountsPerSecond, false);

            Assert.Equal(60000, pan.LengthMs);
            Assert.All(pan.Events, e => Assert.Equal(InputKind.MouseMove, e.Kind));
            Assert.All(pan.Events, e => Assert.True(e.A > 0 && e.B == 0));
            // Every second of the route turns by exactly the pan speed.
            for (int s = 0; s < 60; s++)
                Assert.Equal(cfg.PanCountsPerSecond, pan.Events.Where(e => e.T > s * 1000 && e.T <= (s + 1) * 1000).Sum(e => e.A));
        }

        [Fact]
        public void WalkPanHoldsWForTheWholeRouteAndSweepsBack()
        {
            var walk = Route.Pan(10, 150, true);

            var keys = walk.Events.Where(e => e.Kind == InputKind.Key).ToList();
            Assert.Equal(2, keys.Count);
            Assert.Equal(new InputEvent {T = 0, Kind = InputKind.Key, A = VK_W, B = 1}, walk.Events.First());
            Assert.Equal(new InputEvent {T = 10000, Kind = InputKind.Key, A = VK_W, B = 0}, walk.Events.Last());
            // 150 counts/s is 1.5 per 10 ms step: the steps still add up to the speed, and the
            // camera turns back after each 3 s sweep.
            var moves = walk.Events.Where(e => e.Kind == InputKind.MouseMove).ToList();
            Assert.Equal(1500, moves.Sum(e => Math.Abs(e.A)));
            Assert.True(moves.Where(e => e.T <= 3000).All(e => e.A > 0));
            Assert.True(moves.Where(e => e.T > 3000 && e.T <= 6000).All(e => e.A < 0));
        }

        [Fact]
        public void DefaultBootScriptIsValid()
        {
            // SetupPage's default script, as the text box hands it over (CRLF).
            string script = ("# Runs after the game window appears (Start trigger = Auto).\n# Commands: waitwindow, focus, wait <sec>, key <NAME> [holdMs],\n#           hold <NAME> <ms>, click, mouse <dx> <dy>\n# Calibrate the waits once on your PC: shader cache and Denuvo make boot time vary.\nwaitwindow 180\nwait 25          # studio logos + title screen\nfocus\nkey ENTER        # 'Press any key'\nwait 4\nkey ENTER        # Continue (first item in the main menu)\nwait 40          # loading into the world\n").Replace("\n", "\r\n");
            Assert.Empty(BootScript.Validate(script.Replace("\r\n", "\n")));
            Assert.Empty(BootScript.Validate("WAIT 2.5\nkey esc 120\nhold D 1500\n\tclick\nmouse -300 12\nkey UP\nkey F12\nkey 7"));
        }

        [Fact]
        public void BootScriptErrorsNameTheirLines()
        {
            var errors = BootScript.Validate("wait 2\npress ENTER\nkey F9\nwait\nwait -3\nhold W\nkey ENTER 0\nmouse 10 up\nfocus now\n# key NOPE\nclick # fine");

            Assert.Equal(new[] {2, 3, 4, 5, 6, 7, 8, 9}, errors.Select(e => int.Parse(e.Split(':')[0].Substring("Line ".Length))));
            Assert.Contains("press", errors[0]);
            Assert.Contains("F9", errors[1]);
        }

        /// <summary>Feeds a hold from 0 to releaseMs in 20 ms polls, then the release; returns the events with their times.</summary>
        static List<(long t, ChordEvent ev)> Hold(ChordDetector det, long releaseMs)
        {
            var seen = new List<(long, ChordEvent)>();
            for (long t = 0; t <= releaseMs + 20; t += 20)
            {
                var ev = det.Update(t < releaseMs, t);
                if (ev != ChordEvent.None) seen.Add((t, ev));
            }
            return seen;
        }

        [Fact]
        public void ChordTapDoesNothingAndReleaseAfterTheBeepStarts()
        {
            var det = new ChordDetector();
            Assert.Empty(Hold(det, 900));
            Assert.False(det.Holding);

            Assert.Equal(new[] {(1000L, ChordEvent.Armed), (1500L, ChordEvent.Start)}, Hold(det, 1500));
        }

        [Fact]
        public void ChordHeldThreeSecondsAbortsAndNeverStarts()
        {
            var det = new ChordDetector();
            Assert.Equal(new[] {(1000L, ChordEvent.Armed), (3000L, ChordEvent.Abort)}, Hold(det, 4000));

            // While the start beep plays the abort moves out, from 2.5 s to 4.5 s.
            det = new ChordDetector();
            for (long t = 0; t <= 2500; t += 20) det.Update(true, t);
            det.ExtendAbort(2500, 2000);
            Assert.Equal(ChordEvent.None, det.Update(true, 4480));
            Assert.Equal(4480, det.HeldMs(4480));
            Assert.Equal(ChordEvent.Abort, det.Update(true, 4500));
        }

        [Fact]
        public void ChordMasksAndShortNames()
        {
            // A new config's chord is off: no mask, nothing to say in the prompts.
            string def = new AppConfig().GamepadChord;
            Assert.Equal(0, GamepadChords.MaskOf(def));
            Assert.Equal("", GamepadChords.Short(def));

            // A name is read whatever its case; an unknown one (an older config) is off, and Setup
            // shows it as the first label.
            Assert.Equal("LB+RB", GamepadChords.Short("lb+rb"));
            Assert.Equal(0, GamepadChords.MaskOf("Paddles"));
            Assert.Equal(0, GamepadChords.IndexOf("Paddles"));
        }
    }
}
