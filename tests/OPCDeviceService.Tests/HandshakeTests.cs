/*
 * Runs each PC request handshake kind through one cycle against the Plc helper's tag files. It
 * checks that a PLC request-off asked while nothing is on is answered at once, and that a group
 * without a Complete item answers "1".
 */
using System.Collections.Concurrent;
using System.Linq;
using OPCDeviceService.Handshake;
using Xunit;

namespace OPCDeviceService.Tests
{
    public class HandshakeTests
    {
        [Fact]
        public void PCRequestHandshakeSRunsAWholeCycle()
        {
            using (Plc plc = new Plc())
            {
                Server server = plc.Connect();
                BlockingCollection<object> results = new BlockingCollection<object>();
                using (PCRequestHandshakeS handshake = new PCRequestHandshakeS(server, Plc.Handshake("Lift")))
                {
                    handshake.DeviceActionComplete += results.Add;
                    // Waits for the group's first report before acting, so that report can't land
                    // in the middle of the cycle.
                    Plc.Refreshed(server.ListOPCGroups.Single());
                    handshake.DeviceAction();
                    plc.AnswerRequest("Lift");
                    Assert.Equal("0", Plc.Take(results));
                    // Start has to drop to false after the cycle while the handshake is still
                    // alive, not only on Dispose.
                    plc.WaitFor("Lift.Start", false);
                }
            }
        }

        [Fact]
        public void PCRequestHandshakeARunsAWholeCycle()
        {
            using (Plc plc = new Plc())
            {
                BlockingCollection<object> results = new BlockingCollection<object>();
                PCRequestHandshakeA handshake = new PCRequestHandshakeA(plc.Connect(), Plc.Handshake("Belt"));
                handshake.DeviceActionComplete += results.Add;
                handshake.DeviceAction();
                plc.AnswerRequest("Belt");
                Assert.Equal("0", Plc.Take(results));
                // Start is read at once rather than waited for, so it must already be False when
                // the result arrives.
                Assert.Equal("False", plc.Read("Belt.Start"));
            }
        }

        [Fact]
        public void PlcRequestOffAskedWhenAlreadyOffIsAnsweredAtOnce()
        {
            BlockingCollection<object> released = new BlockingCollection<object>();
            PLCRepuestHandshake handshake = new PLCRepuestHandshake("Scanner");
            handshake.RequestActionComplete += released.Add;
            handshake.GetRequestOFF();
            // ToArray runs straight after the call, so the "0" has to be raised during
            // GetRequestOFF itself.
            Assert.Equal(new object[] { "0" }, released.ToArray());
        }

        [Fact]
        public void GroupWithFewerThanFourItemsAnswersOne()
        {
            using (Plc plc = new Plc())
            {
                Server server = plc.Connect();
                BlockingCollection<object> results = new BlockingCollection<object>();
                // Only three items and no Complete, for each of the three kinds in turn.
                PCRequestHandshake handshake = new PCRequestHandshake(server, Plc.Group("Gate", "Start", "Request", "Receive"));
                handshake.DeviceActionComplete += results.Add;
                handshake.DeviceAction();
                PCRequestHandshakeS handshakeS = new PCRequestHandshakeS(server, Plc.Group("Gate", "Start", "Request", "Receive"));
                handshakeS.DeviceActionComplete += results.Add;
                handshakeS.DeviceAction();
                PCRequestHandshakeA handshakeA = new PCRequestHandshakeA(server, Plc.Group("Gate", "Start", "Request", "Receive"));
                handshakeA.DeviceActionComplete += results.Add;
                handshakeA.DeviceAction();
                // The three "1" results are read without waiting, and Gate.Start is left written
                // as False.
                Assert.Equal(new object[] { "1", "1", "1" }, results.ToArray());
                Assert.Equal("False", plc.Read("Gate.Start"));
            }
        }
    }
}
