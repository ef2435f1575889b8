/*
 * Lists the IPv4 subnets of active, non-loopback network interfaces as SubnetInfo entries. Each
 * entry holds a three-octet prefix and a host range fixed at 1 to 255, and SubnetInfo's value
 * equality lets duplicate prefixes collapse.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CalteVo.Services;

public class NetworkService
{
    public List<SubnetInfo> GetLocalSubnets()
    {
        var subnets = new List<SubnetInfo>();
        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up 
                      && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        foreach (var ni in networkInterfaces)
        {
            var ipProps = ni.GetIPProperties();
            foreach (var unicast in ipProps.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) // Только IPv4
                    continue;

                var ip = unicast.Address;
                // Every IPv4 address found is written to the console before its subnet is
                // computed.
                Console.WriteLine(ip);
                var mask = unicast.IPv4Mask;

                // Рассчитываем сетевой адрес
                byte[] ipBytes = ip.GetAddressBytes();
                byte[] maskBytes = mask.GetAddressBytes();
                byte[] networkBytes = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    networkBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);
                }

                // Only the first three octets are kept, so that example becomes the prefix
                // "10.0.0." whatever the mask.
                string subnet = $"{networkBytes[0]}.{networkBytes[1]}.{networkBytes[2]}.";
                int start = 1;
                int end = 255;
                if (mask.ToString() != "255.255.255.0")
                {
                    Console.WriteLine($"Обнаружена подсеть с маской {mask}. Используется диапазон {subnet}1-255");
                }
                subnets.Add(new SubnetInfo { Subnet = subnet, Start = start, End = end });
            }
        }
        // Distinct relies on the overridden Equals and GetHashCode, so two addresses with the same
        // prefix yield one entry.
        return subnets.Distinct().ToList();
    }

    public struct SubnetInfo : IEquatable<SubnetInfo>
    {
        public string Subnet;
        public int Start;
        public int End;

        public override string ToString()
        {
            return $"SubnetInfo {{ Subnet = {Subnet}, Start = {Start}, End = {End} }}";
        }

        public static bool operator !=(SubnetInfo left, SubnetInfo right) => !(left == right);

        public static bool operator ==(SubnetInfo left, SubnetInfo right) => left.Equals(right);

        /// <summary>
        /// Hashing the same three-field tuple that Equals compares gives equal values equal hashes,
        /// which Distinct needs.
        /// </summary>
        public override int GetHashCode() => (Subnet, Start, End).GetHashCode();

        public override bool Equals(object obj) => obj is SubnetInfo other && Equals(other);

        public readonly bool Equals(SubnetInfo other) => (Subnet, Start, End).Equals((other.Subnet, other.Start, other.End));
    }
}
