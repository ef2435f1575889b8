using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PelvoVo.Helpers;

public static class HwHelper
{
    /// <summary>Идентификатор этого ПК (хэш machine-id и имени машины) и описание его железа.</summary>
    public static (string uniqueId, string hardwareInfo) GetUniqueId()
    {
        // The files are tried in order and the first existing one wins. With neither present, only
        // the machine name varies the hash.
        var machineId = "";
        foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(file))
            {
                machineId = File.ReadAllText(file).Trim();
                break;
            }
        }

        // The separator keeps the id and the name from running together in the hashed text.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineId + "|" + Environment.MachineName));
        var hardwareInfo = $"{Environment.MachineName}; {RuntimeInformation.OSDescription}; " +
                           $"{RuntimeInformation.OSArchitecture}; CPU: {Environment.ProcessorCount}";
        // Keeps 32 of the 64 uppercase hex characters (the first 16 bytes of the digest),
        // lowercased.
        return (Convert.ToHexString(hash)[..32].ToLowerInvariant(), hardwareInfo);
    }
}
