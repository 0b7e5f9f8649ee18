/*
 * Runs the built program as a child process in the Plc helper's working folder with its shipped
 * settings. It types group names on standard input, plays the PLC side through the tag files and
 * checks the lines the program prints. Closing standard input ends the program. A last test calls
 * Main directly with settings that point at a missing server.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using OPCDeviceService.Service;
using Xunit;

namespace OPCDeviceService.Tests
{
    public class StartTests
    {
        /// <summary>Starts the program in the PLC's working folder with the shipped settings and waits until it is connected.</summary>
        private static Process Start(Plc plc, BlockingCollection<string> lines)
        {
            // Working in the parent of Plc.Folder lets the shipped server name PLC refer to that
            // folder. Input and output are redirected so the test can type and read.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetDirectoryName(plc.Folder), RedirectStandardInput = true, RedirectStandardOutput = true };
            // No settings argument is passed, so the program loads Settings.xml from its base
            // directory.
            info.ArgumentList.Add(typeof(Program).Assembly.Location);
            Process program = Process.Start(info);
            program.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            program.BeginOutputReadLine();
            // The first printed line must be the connected state; Take waits at most Plc.Timeout.
            Assert.Equal("ServerState 1", Plc.Take(lines));
            return program;
        }

        private static void End(Process program)
        {
            // Closing standard input makes ReadLine return null, so the program disposes its
            // handshakes and must return 0.
            program.StandardInput.Close();
            Assert.True(program.WaitForExit((int)Plc.Timeout.TotalMilliseconds));
            Assert.Equal(0, program.ExitCode);
        }

        [Fact]
        public void TypedGroupRunsItsHandshakeAgainstThePlayedPlc()
        {
            using (Plc plc = new Plc())
            {
                BlockingCollection<string> lines = new BlockingCollection<string>();
                using (Process program = Start(plc, lines))
                {
                    program.StandardInput.WriteLine("Door");
                    plc.AnswerRequest("Door");
                    Assert.Equal("Door DeviceActionComplete 0", Plc.Take(lines));
                    //ended while the PLC has not completed: nothing is reported as done
                    program.StandardInput.WriteLine("Door");
                    plc.WaitFor("Door.Request", true);
                    plc.Write("Door.Receive", true);
                    plc.Write("Door.Complete", true);
                    plc.WaitFor("Door.Request", false);
                    End(program);
                    // The parameterless WaitForExit also waits for the redirected output to be
                    // fully read, so the empty check below sees every printed line.
                    program.WaitForExit();
                    Assert.Empty(lines);
                }
            }
        }

        [Fact]
        public void EndOfInputLeavesBeltStartAndRequestFalse()
        {
            using (Plc plc = new Plc())
            {
                using (Process program = Start(plc, new BlockingCollection<string>()))
                {
                    // The PLC sets both on; ending the program must put them back to False.
                    plc.Write("Belt.Start", true);
                    plc.Write("Belt.Request", true);
                    End(program);
                }
                // Read after the process is gone, so these are the values the program left behind.
                Assert.Equal("False", plc.Read("Belt.Start"));
                Assert.Equal("False", plc.Read("Belt.Request"));
            }
        }

        [Fact]
        public void ScannerRequestIsAnsweredAndReleased()
        {
            using (Plc plc = new Plc())
            {
                BlockingCollection<string> lines = new BlockingCollection<string>();
                using (Process program = Start(plc, lines))
                {
                    plc.Write("Scanner.Start", true);
                    plc.Write("Scanner.Request", true);
                    // The PLC turning on Start and Request is reported once as a device action
                    // with result 0.
                    Assert.Equal("Scanner DeviceActionComplete 0", Plc.Take(lines));
                    program.StandardInput.WriteLine("Scanner");
                    plc.Write("Scanner.Request", false);
                    // Typing Scanner asks for Request to go off, and the PLC dropping it is
                    // reported as the request action's completion.
                    Assert.Equal("Scanner RequestActionComplete 0", Plc.Take(lines));
                    End(program);
                }
            }
        }

        [Fact]
        public void SensorSignalOnAndOffIsReported()
        {
            using (Plc plc = new Plc())
            {
                BlockingCollection<string> lines = new BlockingCollection<string>();
                using (Process program = Start(plc, lines))
                {
                    plc.Write("Sensor.Signal", true);
                    // The monitored signal is printed as 1 when on and 0 when off.
                    Assert.Equal("Sensor DeviceActionComplete 1", Plc.Take(lines));
                    plc.Write("Sensor.Signal", false);
                    Assert.Equal("Sensor DeviceActionComplete 0", Plc.Take(lines));
                    End(program);
                }
            }
        }

        [Fact]
        public void MissingServerEndsWithOne()
        {
            using (Plc plc = new Plc())
            {
                string settings = Path.Combine(plc.Folder, "missing.xml");
                // Copies the shipped settings with the server name changed to a folder that
                // doesn't exist, writing the copy inside Plc.Folder so Dispose removes it.
                File.WriteAllText(settings, File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "Settings.xml")).Replace("ServerName=\"PLC\"", "ServerName=\"" + plc.Folder + "-missing\""));
                // Main runs in this process here and must return 1 instead of reaching the input
                // loop.
                Assert.Equal(1, Program.Main(new[] { settings }));
            }
        }
    }
}
