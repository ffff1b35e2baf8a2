using System.Configuration;

namespace RalvaVio.Automation.Service
{
    /// <summary>
    /// The "messages" section of App.config; HxTcpHandler reads its heartbeat settings.
    /// </summary>
    public class MessageSection : ConfigurationSection
    {
        [ConfigurationProperty("heartbeat")]
        public HeartbeatElement Heartbeat
        {
            get { return (HeartbeatElement)this["heartbeat"]; }
        }
    }

    /// <summary>
    /// When enabled, connections idle longer than Timeout seconds are closed.
    /// </summary>
    public class HeartbeatElement : ConfigurationElement
    {
        [ConfigurationProperty("enabled", DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
        }

        [ConfigurationProperty("timeout", DefaultValue = 30)]
        public int Timeout
        {
            get { return (int)this["timeout"]; }
        }
    }
}
