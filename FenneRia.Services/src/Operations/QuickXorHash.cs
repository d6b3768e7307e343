using System.Buffers.Binary;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// QuickXorHash, the content hash OneDrive and SharePoint report for files
/// (<c>file.hashes.quickXorHash</c>). Not a cryptographic digest: each input byte is XORed into a
/// 160-bit register at a bit position that advances by 11 per byte (wrapping at 160), then the
/// input length is XORed into the register's last 64 bits as a little-endian integer. The result
/// is the register's 20 bytes, least significant first, in base64.
/// </summary>
public static class QuickXorHash
{
    private const int WidthInBits = 160;
    private const int Shift = 11;

    /// <summary>The base64 QuickXorHash of the file's contents.</summary>
    public static string ComputeFile(string path)
    {
        var register = new byte[WidthInBits / 8];
        var buffer = new byte[81920];
        var bit = 0;
        long length = 0;
        using var stream = File.OpenRead(path);
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                // The byte's 8 bits start at `bit`; the width is a whole number of bytes, so the
                // part past the register's end wraps to its first byte.
                var spread = buffer[i] << (bit % 8);
                var at = bit / 8;
                register[at] ^= (byte)spread;
                register[(at + 1) % register.Length] ^= (byte)(spread >> 8);
                bit = (bit + Shift) % WidthInBits;
            }
            length += read;
        }

        Span<byte> lengthBytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(lengthBytes, length);
        for (var i = 0; i < lengthBytes.Length; i++)
            register[register.Length - lengthBytes.Length + i] ^= lengthBytes[i];
        return Convert.ToBase64String(register);
    }
}
