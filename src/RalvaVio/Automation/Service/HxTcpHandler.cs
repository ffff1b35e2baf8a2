/*
 * Keeps the open client connections, keyed by connection ID, in one process-wide instance and
 * sends replies to them. Connections enter through Hold and leave through Discard. The static
 * Reply methods walk the shared dictionary and send the given message to every connection, or only
 * to those whose local port equals From. When heartbeat checking is configured, a timer started by
 * the first GetInstance call runs CheckConnectAlive every five seconds, and that method discards
 * connections idle longer than the configured timeout. The static members read m_instance, so
 * GetInstance must have run before any of them is called.
 */
using Sodao.FastSocket.Server.Messaging;
using Sodao.FastSocket.SocketBase;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Timers;
using RalvaVio.Automation.Library.HxDriverLib;
using RalvaVio.Automation.Service.Instruction;

namespace RalvaVio.Automation.Service
{
    public class HxTcpHandler
    {   
        /// <summary>
        /// Set lazily by GetInstance. The static members dereference it without a null check, so
        /// calling them first throws NullReferenceException.
        /// </summary>
        private static HxTcpHandler m_instance;

        private HxTcpHandler()
        {
            // Reads the custom "messages" config section. If the section is missing, the as-cast
            // yields null, the next line throws, and construction fails.
            MessageSection section = ConfigurationManager.GetSection("messages") as MessageSection;
            if (section.Heartbeat.Enabled)
            {
                // The check runs every 5000 ms, whatever the timeout is. With a timeout of 30, a
                // connection is dropped roughly 30 to 35 seconds after its last activity.
                timer.Interval = 5000;
                // Elapsed fires on a thread-pool thread, so this check runs concurrently with
                // accept and receive work on the same dictionary.
                timer.Elapsed += new ElapsedEventHandler((s, e1) =>
                {
                    CheckConnectAlive(section.Heartbeat.Timeout);
                });
                timer.Start();
            }

        }

        /// <summary>
        /// The timeout is in seconds and is compared with TotalSeconds. With a timeout of 30, a
        /// connection last active 31 s ago is discarded and one active 29 s ago is kept.
        /// LatestActiveTime is subtracted from UtcNow, so it must be a UTC time for the idle span
        /// to come out right.
        /// </summary>
        private void CheckConnectAlive(int timeout)
        {
            if (m_connections.Count > 0)
            {
                // The dictionary is concurrent, so Discard may remove while the loop enumerates and
                // every stale connection is dropped in the same tick.
                try
                {
                    foreach (KeyValuePair<long, IConnection> kv in m_connections)
                    {
                        if ((DateTime.UtcNow - kv.Value.LatestActiveTime).TotalSeconds > timeout)
                        {
                            LogConstant.logger.Print("[CheckConnectAlive 心跳包超时]");
                            //断开TCP连接
                            //关闭Socket
                            Discard(kv.Key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from Discard, such as a missing key, ends this pass. The
                    // remaining connections are checked again on the next tick.
                    LogConstant.logger.Print("[CheckConnectAlive][Exception]" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Creates the instance on the first call, which also starts the heartbeat timer. Later
        /// calls return the same object.
        /// </summary>
        public static HxTcpHandler GetInstance()
        {
            if(m_instance == null)
                m_instance = new HxTcpHandler();
            return m_instance;
        }

        public bool isConnected { get; set; }
        public bool Contains(long ConnectionID)
        {
            return m_connections.ContainsKey(ConnectionID);
        }
        /// <summary>
        /// Throws KeyNotFoundException when the id is not held.
        /// </summary>
        public string Address(long id)
        {
            return m_connections[id].RemoteEndPoint.ToString();
        }
        /// <summary>
        /// Registers the connection before starting its receive loop, so replies sent for its first
        /// message can find it. The cast to IDictionary uses Add, which throws ArgumentException on
        /// a duplicate connection ID instead of overwriting the existing entry.
        /// </summary>
        public void Hold(IConnection connection)
        {
            ((IDictionary<long, IConnection>)m_connections).Add(connection.ConnectionID, connection);
            m_connections[connection.ConnectionID].BeginReceive();
        }



        /// <summary>
        /// Overwrites calrerex_conns.dat in the assembly directory with one remote endpoint per
        /// line, each ending in CRLF. A connection with no endpoint contributes an empty line, and
        /// FileMode.Create truncates any earlier content.
        /// </summary>
        private void UpdateLocalCache()
        {
            string lines = string.Empty;
            foreach (var conn in m_connections.Values)
            {
                lines += conn.RemoteEndPoint?.ToString() + "\r\n";
            }
            FileStream fs = new FileStream(Path.Combine(appPath, "calrerex_conns.dat"), FileMode.Create);
            StreamWriter writer = new StreamWriter(fs);
            writer.Write(lines);
            writer.Flush();
            writer.Close();
            fs.Close();
        }

        // Used by the accept, receive and timer threads
        private ConcurrentDictionary<long, IConnection> m_connections = new ConcurrentDictionary<long, IConnection>();
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Directory of the executing assembly, used as the folder for the connection list file.
        /// </summary>
        private string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);


        /// <summary>
        /// Starts the disconnect, then blocks the calling thread, polling every 200 ms, until the
        /// connection reports inactive. Only after that is the entry removed from the dictionary.
        /// The indexer throws KeyNotFoundException when the id is not held, and nothing is
        /// disconnected in that case.
        /// </summary>
        public void Discard(long id)
        {
            IConnection connection = m_connections[id];
            connection.BeginDisconnect(null);
            while (connection.Active)
                System.Threading.Thread.Sleep(200);
            // TryRemove does not throw if another thread removed the entry in the meantime.
            m_connections.TryRemove(id, out _);
        }

        public static bool Empty()
        {
            return m_instance.m_connections.Count == 0;
        }

        /// <summary>
        /// From filters by the server-side port the client connected to, and 0 selects every
        /// connection. The same message object, with Connected set from simulate, is sent to each
        /// match.
        /// </summary>
        public static void ReplyHeartBeatMessage(HxMessage message, int From = 0, int simulate = 0)
        {
            message.Connected = simulate;
            foreach (var p in m_instance.m_connections)
                if (From == 0 || From.Equals(p.Value.LocalEndPoint.Port))
                    message.Heartbeat(p.Value);

        }

        /// <summary>
        /// Uses the same port filter as ReplyHeartBeatMessage but leaves Connected unchanged.
        /// </summary>
        public static void ReplyHeartBeatGWMessage(HxMessage message, int From = 0)
        {
            foreach (var p in m_instance.m_connections)
                if (From == 0 || From.Equals(p.Value.LocalEndPoint.Port))
                    message.HeartbeatGW(p.Value);
        }

        /// <summary>
        /// Logs and sends an acknowledgement to each connection that passes the port filter. With
        /// no connections, nothing is sent or logged.
        /// </summary>
        public static void ReplyAckMessage(HxMessage message, int From = 0)
        {
            foreach (var p in m_instance.m_connections)
            {
                if (From == 0 || From == p.Value.LocalEndPoint.Port)
                {
                    LogConstant.logger.Print($"[Socket][Ack][{message.MessageID}]回复ACK指令给{p.Value.RemoteEndPoint}");
                    message.Ack(p.Value);
                }
            }
        }

        /// <summary>
        /// When at least one connection matches, data is turned into text with ToString for the log
        /// before sending. A null data therefore throws NullReferenceException and nothing is sent.
        /// </summary>
        public static void ReplyFinishMessage(HxMessage message, Newtonsoft.Json.Linq.JObject data, int From = 0)
        {
            foreach (var p in m_instance.m_connections)
            {
                if (From == 0 || From == p.Value.LocalEndPoint.Port)
                {
                    LogConstant.logger.Print($"[Socket][Finish][{message.MessageID}]回复Finish指令给{p.Value.RemoteEndPoint}, data={data.ToString()}");
                    message.Finish(p.Value, data);
                }
            }
        }

        /// <summary>
        /// troubleshoot defaults to all of the Ignore, Retry and Abort flags in HxTroubleShoot.
        /// </summary>
        public static void ReplyFailedMessage(HxMessage message, Newtonsoft.Json.Linq.JObject data, string error_code, string error_text, int dealwithtype = 0, int troubleshoot = HxTroubleShoot.TS_Ignore | HxTroubleShoot.TS_Retry | HxTroubleShoot.TS_Abort, int From = 0)
        {
            // Passes dealwithtype and the troubleshoot mask to message.Failed unchanged. The
            // default mask is 1|2|4 = 7, while a mask of 3 allows only ignore and retry.
            foreach (var p in m_instance.m_connections)
            {
                if (From == 0 || From == p.Value.LocalEndPoint.Port)
                {
                    LogConstant.logger.Print($"[Socket][Failed][{message.MessageID}]回复Failed指令给{p.Value.RemoteEndPoint}, data={data}, error_code={error_code}, error_text={error_text}");
                    message.Failed(p.Value, data, error_code, error_text, dealwithtype, troubleshoot);
                }
            }
        }

        /// <summary>
        /// Called by HxTroubleShoot.Error with the stored error state. It uses the same port filter
        /// and passes dealwithtype and the mask through unchanged, as ReplyFailedMessage does.
        /// </summary>
        public static void ReplyErrorMessage(HxMessage message, Newtonsoft.Json.Linq.JObject data, string error_code, string error_text, int dealwithtype = 0, int troubleshoot = HxTroubleShoot.TS_Ignore | HxTroubleShoot.TS_Retry | HxTroubleShoot.TS_Abort, int From = 0)
        {
            foreach (var p in m_instance.m_connections)
            {
                if (From == 0 || From == p.Value.LocalEndPoint.Port)
                {
                    LogConstant.logger.Print($"[Socket][Error][{message.MessageID}]回复Error指令给{p.Value.RemoteEndPoint}, data={data}, error_code={error_code}, error_text={error_text}");
                    message.Error(p.Value, data, error_code, error_text, dealwithtype, troubleshoot);
                }
            }
        }
    }

}
