/*
 * Gets the game server's state by connecting over TCP to the ping port and reading until the
 * server closes the stream. It then parses the XML for the status text and the connected user
 * count.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DorlaNix.data.main
{
    public static class Status
    {
        public static async Task<(string, int)> GetServerStatusAsync()
        {
            using var client = new TcpClient();
            await client.ConnectAsync(LauncherClientVariables.serverAddress, LauncherClientVariables.serverPingPort);

            using var reader = new StreamReader(client.GetStream());
            var zoneServer = XDocument.Parse(await reader.ReadToEndAsync()).Root;

            // A missing users or connected element throws.
            return ((string)zoneServer.Element("status"), (int)zoneServer.Element("users").Element("connected"));
        }
    }
}
