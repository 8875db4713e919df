/*
 * Sends messages through NamedPipes to a listener in the same process and checks that they arrive
 * whole and in order. It also checks that a send with no listener is only logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using dmslib;
using Xunit;

namespace cm2.Tests
{
    public class PipesTests
    {
        /// <summary>
        /// A fresh pipe name per test instance keeps tests from reaching one another's listeners.
        /// </summary>
        private readonly string pipeName = "cm2test" + Guid.NewGuid().ToString("N");

        [Fact]
        public void SentMessagesReachTheListener()
        {
            List<string> received = new List<string>();
            // The wait ends after three signals, one per message.
            CountdownEvent arrived = new CountdownEvent(3);
            NamedPipes server = new NamedPipes();
            // The handler may run off the test thread, so the list is locked.
            server.PipeMessage += message => { lock (received) received.Add(message); arrived.Signal(); };
            server.Listen(pipeName, 1);

            NamedPipes client = new NamedPipes();
            // The umlauts check that non-ASCII text survives the pipe.
            client.Send(Constants.NP_STATUS + "runningJob \u00e4\u00f6", pipeName, 3000);
            client.Send(Constants.NP_UNITLIST + "1;2;", pipeName, 3000);
            client.Send(Constants.NP_JOBIDENTIFIER + "J1", pipeName, 3000);

            Assert.True(arrived.Wait(5000));
            // The constants are expected to be the prefixes STATUS:, UNITLIST: and JOBID:.
            Assert.Equal(new[] { "STATUS:runningJob \u00e4\u00f6", "UNITLIST:1;2;", "JOBID:J1" }, received);
        }

        [Fact]
        public void SendWithNobodyListeningLogsAndDoesNotThrow()
        {
            string logged = null;
            NamedPipes client = new NamedPipes();
            client.logMessage += message => logged = message;

            client.Send("PING", pipeName, 100);

            // The log text is expected to name the pipe it failed to reach.
            Assert.Contains(pipeName, logged);
        }
    }
}
