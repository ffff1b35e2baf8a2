/*
 * Starts the service once, in-process, and then talks to it over TCP on the configured port. Each
 * Client connects and sends a heartbeat with the id "held". It waits for the answer, so the
 * connection is registered before a test sends anything. Replies are matched by message_id, and
 * lines for other ids are skipped. Most tests check the sequence of reply statuses for tasks,
 * queries, failures and busy errors, and how troubleshoots resolve them. Two tests drive
 * HxTroubleShoot, InstructionManager and TaskInstruction directly and observe the replies through
 * a held client.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sodao.FastSocket.Server.Messaging;
using RalvaVio.Automation.Service;
using RalvaVio.Automation.Service.Instruction;
using Xunit;

namespace RalvaVio.Tests
{
    /// <summary>
    /// Drives the service, started as Program.Main starts it, over TCP as a client does. One class,
    /// so that the tests run one at a time on the one simulated device.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Read from the same App.config setting that Program.Main listens on.
        /// </summary>
        private static readonly int Port = int.Parse(ConfigurationManager.AppSettings.Get("Port"));

        /// <summary>
        /// Runs once, before the first test. It returns as soon as a TCP connect succeeds, or after
        /// WaitFor's 10 seconds.
        /// </summary>
        static ServiceTests()
        {
            Task.Run(() => Program.Main(new string[0]));
            WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Dispose();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        [Fact]
        public void Start_ListensOnTheConfiguredPort()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                Assert.True(client.Connected);
            }
        }

        [Fact]
        public void Connection_IsHeldWhileOpenAndDiscardedWhenTheClientLeaves()
        {
            // Waits first for leftovers from earlier tests to be discarded, so the next check sees
            // only this client.
            Assert.True(WaitFor(HxTcpHandler.Empty));
            Client client = new Client();
            // The Client constructor returns only after its heartbeat is answered, so the
            // connection should already be held here.
            Assert.True(WaitFor(() => !HxTcpHandler.Empty()));
            client.Dispose();
            Assert.True(WaitFor(HxTcpHandler.Empty));
        }

        [Fact]
        public void Heartbeat_IsAnsweredWithItsIdAndConnected()
        {
            using (Client client = new Client())
            {
                client.Send(new { message_id = "hb", message_type = 0 });
                // Next, not Expect: a heartbeat reply carries "connected" but no status.
                Assert.NotNull(client.Next("hb")["connected"]);
            }
        }

        [Fact]
        public async Task IdleConnections_AreAllClosedAfterTheTimeout()
        {
            MessageSection section = (MessageSection)ConfigurationManager.GetSection("messages");
            // The read timeout is longer than the heartbeat timeout. With the default of 30 s it
            // is (30 + 10) * 1000 = 40000 ms, so each read waits for the service to close the
            // connection instead of failing first.
            using (Client first = new Client((section.Heartbeat.Timeout + 10) * 1000))
            using (Client second = new Client((section.Heartbeat.Timeout + 10) * 1000))
            {
                DateTime[] closed = await Task.WhenAll(Task.Run(first.Closed), Task.Run(second.Closed));
                // Both clients went idle at about the same moment, so their closes must fall
                // within 2.5 s of each other.
                Assert.True(Math.Abs((closed[0] - closed[1]).TotalSeconds) < 2.5);
            }
        }

        [Fact]
        public void Task_IsAckedRunAndFinishedWithItsData()
        {
            using (Client client = new Client())
            {
                client.Send(Move("move", "InOnly", 200));
                client.Expect("move", HxMessage.METHOD_STATUS_ACK);
                // The completed data names the movement that ran.
                Assert.Equal("InOnly", (string)client.Expect("move", HxMessage.METHOD_STATUS_COMPLETED)["data"]["movement"]);
            }
        }

        [Fact]
        public void Query_IsAckedAndFinishedWithTheState()
        {
            using (Client client = new Client())
            {
                client.Send(new { message_id = "query", message_type = 2, method = "GetState" });
                client.Expect("query", HxMessage.METHOD_STATUS_ACK);
                // Expects OnIdle because no Move from an earlier test is still holding the
                // simulated device.
                Assert.Equal("OnIdle", (string)client.Expect("query", HxMessage.METHOD_STATUS_COMPLETED)["data"]["state"]);
            }
        }

        [Fact]
        public void MissingOrThrowingMethod_IsAnsweredFailed()
        {
            using (Client client = new Client())
            {
                client.Send(new { message_id = "fly", message_type = 1, method = "Fly" });
                client.Expect("fly", HxMessage.METHOD_STATUS_ACK);
                // An unknown method is still acked, and then fails with this exact text.
                Assert.Equal("Not Support this method: Fly", (string)client.Expect("fly", HxMessage.METHOD_STATUS_FAILED)["error_text"]);
                // Sideways is expected to be no eMovement name, so Enum.Parse in HxSimulator.Move
                // throws. The Failed text must contain the name.
                client.Send(Move("sideways", "Sideways", 200));
                client.Expect("sideways", HxMessage.METHOD_STATUS_ACK);
                Assert.Contains("Sideways", (string)client.Expect("sideways", HxMessage.METHOD_STATUS_FAILED)["error_text"]);
                // OnConnected exists on the simulator but takes a bool, not a JObject, so calling
                // it for a message must fail.
                client.Send(new { message_id = "mismatch", message_type = 1, method = "OnConnected" });
                client.Expect("mismatch", HxMessage.METHOD_STATUS_ACK);
                client.Expect("mismatch", HxMessage.METHOD_STATUS_FAILED);
            }
        }

        [Fact]
        public void MoveWhileBusy_IsAnsweredErrorAndAbortEndsItFailed()
        {
            using (Client client = new Client())
            {
                client.Send(Move("first", "InOnly", 1000));
                client.Expect("first", HxMessage.METHOD_STATUS_ACK);
                // The first Move runs for 1000 ms, and this 200 ms pause ensures it holds the
                // device when "busy" arrives.
                Thread.Sleep(200);
                client.Send(Move("busy", "OutOnly", 200));
                client.Expect("busy", HxMessage.METHOD_STATUS_ACK);
                JObject error = client.Expect("busy", HxMessage.METHOD_STATUS_ERROR);
                Assert.Equal("EC-01-001", (string)error["error_code"]);
                Assert.False(string.IsNullOrEmpty((string)error["error_text"]));
                // Expects 7 for the treatments HxSimulator.Move offers (Ignore | Retry | Abort),
                // placed in the data's error_possible_treatment.
                Assert.Equal(7, (int)error["data"]["error_possible_treatment"]);
                Assert.Equal(0, (int)error["dealwithtype"]);
                // A query sent while "busy" waits for its treatment must still complete.
                client.Send(new { message_id = "between", message_type = 2, method = "GetState" });
                client.Expect("between", HxMessage.METHOD_STATUS_ACK);
                client.Expect("between", HxMessage.METHOD_STATUS_COMPLETED);
                // Abort makes Move throw TaskUncompletedException, which turns into a Failed
                // reply. The holding Move still completes afterwards.
                client.Send(Troubleshoot("busy", HxTroubleShoot.TS_Abort));
                client.Expect("busy", HxMessage.METHOD_STATUS_FAILED);
                client.Expect("first", HxMessage.METHOD_STATUS_COMPLETED);
            }
        }

        [Fact]
        public void Troubleshoot_IgnoreEndsTheMoveAndRetryRunsItAgain()
        {
            using (Client client = new Client())
            {
                // The holder runs 1500 ms, long enough for both later Moves to meet a busy device.
                client.Send(Move("holder", "InOnly", 1500));
                client.Expect("holder", HxMessage.METHOD_STATUS_ACK);
                Thread.Sleep(200);
                client.Send(Move("ignored", "OutOnly", 200));
                client.Expect("ignored", HxMessage.METHOD_STATUS_ACK);
                client.Expect("ignored", HxMessage.METHOD_STATUS_ERROR);
                client.Send(Troubleshoot("ignored", HxTroubleShoot.TS_Ignore));
                // Ignore makes Move return null: the task still completes, but with no movement.
                Assert.Null(client.Expect("ignored", HxMessage.METHOD_STATUS_COMPLETED)["data"]["movement"]);
                client.Send(Move("retried", "InAndOut", 200));
                client.Expect("retried", HxMessage.METHOD_STATUS_ACK);
                client.Expect("retried", HxMessage.METHOD_STATUS_ERROR);
                // The holder's completion frees the device, so the Retry sent next lets BlockTime
                // succeed and the Move run.
                client.Expect("holder", HxMessage.METHOD_STATUS_COMPLETED);
                client.Send(Troubleshoot("retried", HxTroubleShoot.TS_Retry));
                Assert.Equal("InAndOut", (string)client.Expect("retried", HxMessage.METHOD_STATUS_COMPLETED)["data"]["movement"]);
            }
        }

        [Fact]
        public async Task Troubleshoot_OfAnotherIdACodeNotPermittedOrAnEndedTask_IsNotApplied()
        {
            HxTroubleShoot handler = new HxTroubleShoot();
            // This error permits only Retry, so MatchTSCode must accept Retry and reject Ignore or
            // Abort.
            handler.Error(Message(new { message_id = "permits" }), "EC-01-001", HxTroubleShoot.TS_Retry, "busy", 0);
            Assert.True(handler.MatchTSCode(HxTroubleShoot.TS_Retry));
            Assert.False(handler.MatchTSCode(HxTroubleShoot.TS_Ignore | HxTroubleShoot.TS_Abort));
            handler.RetryTrigger += () => { };
            handler.Reply(HxTroubleShoot.TS_Retry);
            handler.Error(Message(new { message_id = "permits" }), "EC-01-001", HxTroubleShoot.TS_Retry, "busy again", 0);
            // The Reply given for the first error must not end the Wait for the second. Wait must
            // still be blocked after 1 s, then end within 2 s of a new Reply.
            Task wait = Task.Run(handler.Wait);
            Assert.NotSame(wait, await Task.WhenAny(wait, Task.Delay(1000)));
            handler.Reply(HxTroubleShoot.TS_Retry);
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(2000)));

            // Held only so that the manager's replies, which go to every held connection, can be
            // awaited with Expect.
            using (Client client = new Client())
            {
                InstructionManager manager = new InstructionManager();
                TaskInstruction task = new TaskInstruction(Message(Move("rules", "InOnly", 500)));
                ConcurrentQueue<string> applied = new ConcurrentQueue<string>();
                task.ErrorHandler.IgnoreTrigger += () => applied.Enqueue("ignore");
                task.ErrorHandler.RetryTrigger += () => applied.Enqueue("retry");
                manager.Add(task);
                // A troubleshoot for another message_id must not reach the "rules" task.
                manager.Add(new TroubleshootInstruction(Message(Troubleshoot("another", HxTroubleShoot.TS_Ignore))));
                manager.Add(new TroubleshootInstruction(Message(Troubleshoot("rules", HxTroubleShoot.TS_Retry))));
                client.Expect("rules", HxMessage.METHOD_STATUS_COMPLETED);
                // Sent after "rules" completed, so it must not be applied. The 300 ms sleep gives
                // a late application time to show.
                manager.Add(new TroubleshootInstruction(Message(Troubleshoot("rules", HxTroubleShoot.TS_Ignore))));
                Thread.Sleep(300);
                Assert.Equal(new[] { "retry" }, applied);
            }
        }

        [Fact]
        public void OnTaskError_IgnoresAnotherMessagesError()
        {
            using (Client client = new Client())
            {
                TaskInstruction task = new TaskInstruction(Message(Move("own", "InOnly", 200)));
                // An error for another message must send nothing. The first "own" reply therefore
                // has to carry the second call's code.
                task.OnTaskError(JObject.FromObject(new { message_id = "another" }), "EC-09-001", 7, "another", 0);
                task.OnTaskError(task.Message.OriginJSON, "EC-09-002", 7, "own", 0);
                Assert.Equal("EC-09-002", (string)client.Expect("own", HxMessage.METHOD_STATUS_ERROR)["error_code"]);
            }
        }

        [Fact]
        public void LineThatIsNotJson_ClosesTheConnection()
        {
            using (Client client = new Client())
            {
                client.SendLine("not json");
                // Parsing "not json" throws in the protocol, the service closes the connection,
                // and ReadLine returns null at end of stream.
                Assert.Null(client.ReadLine());
            }
        }

        private static object Move(string id, string movement, int time)
        {
            return new { message_id = id, message_type = 1, method = "Move", parameters = new { movement = movement, time = time } };
        }

        private static object Troubleshoot(string id, int code)
        {
            // message_type 3 is a troubleshoot; its method is the error code it treats, and
            // troubleshoot is the chosen treatment.
            return new { message_id = id, message_type = 3, method = "EC-01-001", troubleshoot = code };
        }

        private static HxMessage Message(object request)
        {
            // Builds an HxMessage without the network, for the tests that create instructions
            // directly.
            return new HxMessage(JObject.FromObject(request));
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms for up to 10 s. It checks once more at the end, so a condition
            // that turns true at the last moment still counts.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// A TCP client of the service, reading its JSON lines; it is held once its heartbeat is
        /// answered.
        /// </summary>
        private class Client : IDisposable
        {
            private TcpClient m_client;
            private StreamReader m_reader;

            /// <summary>
            /// A read that waits past readTimeout throws IOException, failing the test instead of
            /// hanging it.
            /// </summary>
            public Client(int readTimeout = 10000)
            {
                m_client = new TcpClient("127.0.0.1", Port);
                m_client.GetStream().ReadTimeout = readTimeout;
                m_reader = new StreamReader(m_client.GetStream());
                // The heartbeat also registers this connection; Next blocks until the service
                // answers it.
                Send(new { message_id = "held", message_type = 0 });
                Next("held");
            }

            public void SendLine(string line)
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\r\n");
                m_client.GetStream().Write(bytes, 0, bytes.Length);
            }

            public void Send(object request)
            {
                // JsonConvert writes one line by default, as the service's line-based protocol
                // needs.
                SendLine(JsonConvert.SerializeObject(request));
            }

            public string ReadLine()
            {
                // Returns null once the service has closed the connection.
                return m_reader.ReadLine();
            }

            /// <summary>
            /// The next reply to the message: every held connection receives every reply.
            /// </summary>
            public JObject Next(string id)
            {
                while (true)
                {
                    // Replies for other ids are read and dropped, so a later Next for one of those
                    // ids will not see them. At end of stream ReadLine gives null, and
                    // JObject.Parse throws.
                    JObject reply = JObject.Parse(ReadLine());
                    if ((string)reply["message_id"] == id)
                        return reply;
                }
            }

            /// <summary>
            /// When the service closes the connection, after reading every reply before that.
            /// </summary>
            public DateTime Closed()
            {
                // Reads and discards every remaining line. An IOException on read timeout
                // propagates to the test.
                while (ReadLine() != null)
                {
                }
                return DateTime.UtcNow;
            }

            public JObject Expect(string id, int status)
            {
                JObject reply = Next(id);
                // Only for replies that carry a status; heartbeat answers have none, so they go
                // through Next.
                Assert.Equal(status, (int)reply["status"]);
                return reply;
            }

            public void Dispose()
            {
                // Closing the client lets the service see the peer close and discard the
                // connection.
                m_client.Dispose();
            }
        }
    }
}
