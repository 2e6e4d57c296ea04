using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>Result of reading a local profile-picture source file for the editor.</summary>
public sealed class AvatarSourceResult
{
    /// <summary>
    /// ReadSourceImageFile sets this together with Cancelled false on every failure except a blank
    /// path.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// ReadSourceImageFile sets this, with Success false, when the path is blank, so the caller can
    /// treat it as a closed picker rather than an error.
    /// </summary>
    public bool Cancelled { get; init; }
    /// <summary>Data-URL (image/png, image/jpeg or image/webp) ready to load in the editor; null on failure.</summary>
    public string? DataUrl { get; init; }
    /// <summary>Lower-case type of the source picture: png, jpeg or webp; empty on failure.</summary>
    public string Format { get; init; } = string.Empty;
    /// <summary>Pixel width of the source picture; 0 on failure.</summary>
    public int Width { get; init; }
    /// <summary>Pixel height of the source picture; 0 on failure.</summary>
    public int Height { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>The type and size of a picture, read straight from its header bytes.</summary>
public readonly record struct AvatarImageHeader(AvatarImageFormat Format, int Width, int Height);

/// <summary>
/// Saves and removes the local profile picture (avatar.png in the profile folder).
/// Only a validated PNG that is re-encoded via GDI+ is ever stored.
/// </summary>
public static class AvatarService
{
    /// <summary>File name of the stored profile picture inside the profile folder.</summary>
    public const string AvatarFileName = "avatar.png";
    /// <summary>Largest acceptable source picture file size (10 MB).</summary>
    public const long MaxSourceBytes = 10 * 1024 * 1024;
    /// <summary>Largest acceptable source picture pixel width or height (8000 px each).</summary>
    public const int MaxSourceDimension = 8000;
    /// <summary>Largest acceptable avatar.png file size (512 KB).</summary>
    public const int MaxAvatarBytes = 512 * 1024;
    /// <summary>Largest acceptable profile-picture pixel width or height.</summary>
    public const int MaxAvatarDimension = 512;
    /// <summary>Smallest acceptable profile-picture pixel width or height.</summary>
    public const int MinAvatarDimension = 16;
    /// <summary>
    /// Matched case-insensitively when decoding, and used as-is when building the data-URL for the
    /// stored avatar.
    /// </summary>
    private const string PngDataUrlPrefix = "data:image/png;base64,";

    /// <summary>Message shown when a picture is not a supported type.</summary>
    public const string UnsupportedMessage = "This file is not a PNG, JPG or WebP picture. Please choose a different picture.";
    /// <summary>Message shown when the chosen file is larger than 10 MB.</summary>
    public const string TooLargeMessage = "This picture is larger than 10 MB. Please choose a smaller picture.";
    /// <summary>Message shown when the picture is not plainly between 1 and 8000 pixels wide and high.</summary>
    public const string DimensionsMessage = "This picture is too big (more than 8000 pixels wide or high) or has no size. Please choose a smaller picture.";

    // PNG file signature.
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// Works out what type a picture is and its pixel size, reading the file signature and the
    /// matching header fields. Returns Unknown/0/0 when the bytes are not a supported still image
    /// or the header is malformed.
    /// </summary>
    public static AvatarImageHeader SniffImage(ReadOnlySpan<byte> data)
    {
        // A slice past the end of a truncated header throws, and that becomes Unknown. A
        // recognised signature whose size cannot be read still returns its format with 0×0, which
        // ValidateSourceImage reports as a size problem.
        try
        {
            // PNG: signature then the IHDR width/height which must be present
            if (data.Length >= 24
                && data[..8].SequenceEqual(PngSignature)
                && data[12..16].SequenceEqual("IHDR"u8))
            {
                // Read as signed, so a stored value with the top bit set comes out negative and
                // fails the 1-pixel minimum.
                var w = BinaryPrimitives.ReadInt32BigEndian(data.Slice(16, 4));
                var h = BinaryPrimitives.ReadInt32BigEndian(data.Slice(20, 4));
                return new AvatarImageHeader(AvatarImageFormat.Png, w, h);
            }

            // JPEG: scan segments for the SOF marker and read height/width after it
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                var (w, h) = ReadJpegSize(data);
                return new AvatarImageHeader(AvatarImageFormat.Jpeg, w, h);
            }

            // WebP: RIFF....WEBP with a VP8 / VP8L / VP8X chunk carrying the size
            if (data.Length >= 30 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8))
            {
                var (w, h) = ReadWebPSize(data);
                return new AvatarImageHeader(AvatarImageFormat.WebP, w, h);
            }
        }
        catch
        {
            // fall through to Unknown
        }
        return new AvatarImageHeader(AvatarImageFormat.Unknown, 0, 0);
    }

    private static (int Width, int Height) ReadJpegSize(ReadOnlySpan<byte> d)
    {
        // Starts after the FF D8 start-of-image bytes. The loop condition keeps the marker and
        // both length bytes inside the span.
        var i = 2;
        while (i + 3 < d.Length)
        {
            // Every segment must begin with FF; anything else means the walk has lost its place.
            if (d[i] != 0xFF)
            {
                return (0, 0);
            }
            var marker = d[i + 1];
            // FF fill bytes before a marker are skipped one at a time.
            if (marker == 0xFF)
            {
                i++;
                continue;
            }
            // These markers stand alone with no length field, so only the two marker bytes are
            // skipped.
            if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
            {
                i += 2;
                continue;
            }
            // End of image, or scan data that cannot be walked as segments, was reached before any
            // frame header.
            if (marker == 0xD9 || marker == 0xDA)
            {
                return (0, 0);
            }
            // The length counts its own two bytes, so a value below 2 cannot be a real segment.
            var length = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(i + 2, 2));
            if (length < 2)
            {
                return (0, 0);
            }
            // C0 to CF are frame headers except C4, C8 and CC, which share the range but carry no
            // size.
            var isSof = marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC);
            if (isSof)
            {
                // A frame header needs 9 bytes from i: marker (2), length (2), precision (1),
                // height (2), width (2).
                if (i + 9 > d.Length)
                {
                    return (0, 0);
                }
                // Height is stored before width.
                var height = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(i + 5, 2));
                var width = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(i + 7, 2));
                return (width, height);
            }
            // Skips the marker plus the segment. For example, at i = 2 with length 16, the next
            // marker is at 20.
            i += 2 + length;
        }
        return (0, 0);
    }

    private static (int Width, int Height) ReadWebPSize(ReadOnlySpan<byte> d)
    {
        // the first chunk fourcc sits after the 12 byte RIFF/size/WEBP header
        var chunk = d.Slice(12, 4);
        // The lossy fourcc ends in a space. Only the first chunk after the 12-byte header is
        // examined, and any other fourcc gives 0×0.
        if (chunk.SequenceEqual("VP8 "u8))
        {
            // The 3-byte frame tag at 20 to 22 is followed by the start code at 23 to 25. The
            // length check of 30 in SniffImage covers every index read here.
            if (d[23] != 0x9D || d[24] != 0x01 || d[25] != 0x2A)
            {
                return (0, 0);
            }
            // Only the low 14 bits are the size; the top two are a scale field. For example,
            // 0x4280 & 0x3FFF = 640.
            var width = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(26, 2)) & 0x3FFF;
            var height = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(28, 2)) & 0x3FFF;
            return (width, height);
        }
        if (chunk.SequenceEqual("VP8L"u8))
        {
            // Lossless data must open with the 0x2F signature byte at 20.
            if (d[20] != 0x2F)
            {
                return (0, 0);
            }
            var bits = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(21, 4));
            // Width minus one and height minus one are packed as two 14-bit fields. A low field of
            // 639 gives 640.
            var width = (int)(bits & 0x3FFF) + 1;
            var height = (int)((bits >> 14) & 0x3FFF) + 1;
            return (width, height);
        }
        if (chunk.SequenceEqual("VP8X"u8))
        {
            // The canvas size is stored as 24-bit little-endian values minus one, after the flags
            // byte and 3 reserved bytes. This can reach 16,777,216, well above the 8000 limit
            // enforced later.
            var width = (d[24] | (d[25] << 8) | (d[26] << 16)) + 1;
            var height = (d[27] | (d[28] << 8) | (d[29] << 16)) + 1;
            return (width, height);
        }
        return (0, 0);
    }

    /// <summary>
    /// Validates a chosen source picture before it is handed to the profile editor: PNG, JPEG or
    /// WebP only, without letting the file's extension matter - the actual format is judged from
    /// the file's own bytes. Between 1 and 8000 pixels wide and high, at most 10 MB.
    /// </summary>
    public static (bool Success, string Message, AvatarImageHeader Header) ValidateSourceImage(ReadOnlySpan<byte> data)
    {
        // An empty buffer is reported as unsupported, not as a size problem.
        if (data.Length == 0)
        {
            return (false, UnsupportedMessage, default);
        }
        // The byte limit is checked before any header parsing.
        if (data.Length > MaxSourceBytes)
        {
            return (false, TooLargeMessage, default);
        }

        var header = SniffImage(data);
        if (header.Format == AvatarImageFormat.Unknown)
        {
            return (false, UnsupportedMessage, header);
        }
        // This also catches the 0×0 and negative sizes that SniffImage returns for unreadable or
        // malformed size fields.
        if (header.Width < 1 || header.Height < 1
            || header.Width > MaxSourceDimension || header.Height > MaxSourceDimension)
        {
            return (false, DimensionsMessage, header);
        }
        return (true, "OK", header);
    }

    /// <summary>
    /// Reads a local source picture selected in the file dialog for the profile editor.
    /// Validates only size/type/dimensions, then returns the exact selected source as a
    /// data-URL. A cancelled picker is a soft result. Never touches avatar.png.
    /// </summary>
    public static AvatarSourceResult ReadSourceImageFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new AvatarSourceResult { Success = false, Cancelled = true, Message = "No picture was chosen." };
        }

        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return new AvatarSourceResult { Success = false, Message = "That picture could not be found." };
            }
            // The file length is checked before reading, so a file over 10 MB is never loaded into
            // memory.
            if (info.Length > MaxSourceBytes)
            {
                return new AvatarSourceResult { Success = false, Message = TooLargeMessage };
            }
            if (info.Length == 0)
            {
                return new AvatarSourceResult { Success = false, Message = UnsupportedMessage };
            }

            var data = File.ReadAllBytes(path);
            var (ok, message, header) = ValidateSourceImage(data);
            if (!ok)
            {
                return new AvatarSourceResult { Success = false, Message = message };
            }

            // Validation already limits the format to these three, so the default branch can only
            // be WebP.
            var mime = header.Format switch
            {
                AvatarImageFormat.Png => "image/png",
                AvatarImageFormat.Jpeg => "image/jpeg",
                _ => "image/webp",
            };
            return new AvatarSourceResult
            {
                Success = true,
                Message = "OK",
                DataUrl = $"data:{mime};base64,{Convert.ToBase64String(data)}",
                Format = header.Format.ToString().ToLowerInvariant(),
                Width = header.Width,
                Height = header.Height
            };
        }
        catch (Exception)
        {
            return new AvatarSourceResult { Success = false, Message = "Telsavo could not read that picture. Please choose a different picture." };
        }
    }

    /// <summary>
    /// Parses an untrusted PNG data-URL into bytes: rejects anything that is not a PNG data-URL,
    /// encoded data above 512 KB before decoding, and bad base64. Returns null on any problem.
    /// </summary>
    public static byte[]? DecodePngDataUrl(string? dataUrl)
    {
        if (string.IsNullOrWhiteSpace(dataUrl)
            || !dataUrl.StartsWith(PngDataUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Whitespace around the payload is trimmed before the length limit applies.
        var encoded = dataUrl.AsSpan(PngDataUrlPrefix.Length).Trim();
        // 512 KB of PNG is at most ~699,056 base64 characters.
        if (encoded.Length == 0 || encoded.Length > 699_056)
        {
            return null;
        }
        // Every 4 base64 characters give at most 3 bytes; the extra 3 are slack. For example, 8
        // characters need a 9-byte buffer.
        var buffer = new byte[(encoded.Length * 3 / 4) + 3];
        if (!Convert.TryFromBase64Chars(encoded, buffer, out var written))
        {
            return null;
        }
        // Padding makes the decoded result shorter than the buffer, so only the written bytes are
        // returned.
        return buffer[..written];
    }

    /// <summary>
    /// Validates PNG bytes: signature, chunk structure, all CRCs, an IHDR with 16-512px width and
    /// height, and an IDAT chunk with a terminating IEND. Never trusts a declared length without
    /// re-checking it against the remaining span.
    /// </summary>
    public static (bool Success, string Message, int Width, int Height) ValidateAvatarPng(ReadOnlySpan<byte> png)
    {
        if (png.Length == 0 || png.Length > MaxAvatarBytes)
        {
            return (false, "The profile picture is too large (more than 512 KB).", 0, 0);
        }
        // 45 bytes is the least a PNG can be: an 8-byte signature, IHDR (12 framing + 13 data) and
        // an empty IEND (12).
        if (png.Length < 8 + 12 + 13 + 12 || !png[..8].SequenceEqual(PngSignature))
        {
            return (false, "The profile picture is not a valid PNG image.", 0, 0);
        }

        var offset = 8;
        var first = true;
        var hasImageData = false;
        var complete = false;
        var width = 0;
        var height = 0;
        while (offset + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(offset, 4));
            // The uint length is compared as a long before any int cast, so a declared 0xFFFFFFFF
            // is rejected instead of turning negative.
            if (length > png.Length - offset - 12)
            {
                return (false, "The profile picture is not a valid PNG image.", 0, 0);
            }
            var type = png.Slice(offset + 4, 4);
            var data = png.Slice(offset + 8, (int)length);
            var crc = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(offset + 8 + (int)length, 4));
            // The checksum covers the type and data, not the length field.
            if (Crc32(png.Slice(offset + 4, 4 + (int)length)) != crc)
            {
                return (false, "The profile picture is not a valid PNG image.", 0, 0);
            }
            if (first)
            {
                // IHDR must be the first chunk and exactly 13 bytes, so IDAT or IEND can never
                // come before it.
                if (!type.SequenceEqual("IHDR"u8) || length != 13)
                {
                    return (false, "The profile picture is not a valid PNG image.", 0, 0);
                }
                // Signed reads: values of 2^31 or more become negative and fail the 16-pixel
                // minimum.
                width = BinaryPrimitives.ReadInt32BigEndian(data[0..4]);
                height = BinaryPrimitives.ReadInt32BigEndian(data[4..8]);
                first = false;
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                hasImageData = true;
            }
            else if (type.SequenceEqual("IEND"u8))
            {
                complete = true;
                // Bytes after IEND are not inspected. Running out of chunks without IEND leaves
                // complete false.
                break;
            }
            offset += 12 + (int)length;
        }
        if (!hasImageData || !complete)
        {
            return (false, "The profile picture is not a valid PNG image.", 0, 0);
        }
        if (width < MinAvatarDimension || height < MinAvatarDimension
            || width > MaxAvatarDimension || height > MaxAvatarDimension)
        {
            return (false, "The profile picture must be between 16 and 512 pixels wide and high.", width, height);
        }
        return (true, "OK", width, height);
    }

    /// <summary>
    /// Re-encodes PNG bytes through GDI+ into a fresh PNG (transparent canvas, then the decoded
    /// image drawn over it), stripping any non-image content such as embedded chunks. The input
    /// is read through a read-only stream, so the caller's buffer stays untouched.
    /// </summary>
    public static byte[] ReencodePng(byte[] png)
    {
        using var input = new MemoryStream(png, writable: false);
        // Full image-data validation runs while decoding. A decode failure throws, and SaveAvatar
        // turns it into a rejection.
        using var image = Image.FromStream(input, useEmbeddedColorManagement: false, validateImageData: true);
        // GDI+ also decodes other formats, so the decoded type is checked again here.
        if (!Equals(image.RawFormat, ImageFormat.Png))
        {
            throw new InvalidDataException("Not a PNG image.");
        }
        // 32-bit ARGB cleared to transparent keeps transparent pixels transparent in the output.
        using var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
        }
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    /// <summary>
    /// Validates an incoming profile-picture PNG data-URL, re-encodes it through GDI+ and writes
    /// the result to avatar.png inside the profile folder (temp file plus move).
    /// Only this validated, re-encoded PNG is ever stored.
    /// </summary>
    public static (bool Success, string Message) SaveAvatar(string profileDirectory, string pngDataUrl)
    {
        var decoded = DecodePngDataUrl(pngDataUrl);
        if (decoded is null)
        {
            return (false, "The profile picture is not a valid PNG image.");
        }
        var (valid, reason, _, _) = ValidateAvatarPng(decoded);
        if (!valid)
        {
            return (false, reason);
        }

        byte[] encoded;
        try
        {
            encoded = ReencodePng(decoded);
        }
        catch
        {
            return (false, "The profile picture is not a valid PNG image.");
        }
        // The re-encoded file can be larger than the input, so it is checked against the limits
        // again before writing.
        if (encoded.Length > MaxAvatarBytes || !ValidateAvatarPng(encoded).Success)
        {
            return (false, "The profile picture could not be saved. Please try a different picture.");
        }

        try
        {
            if (string.IsNullOrWhiteSpace(profileDirectory))
            {
                return (false, "No profile folder is available.");
            }
            // The link check runs after creation, so it covers a folder that already existed as
            // well as one just made.
            Directory.CreateDirectory(profileDirectory);
            if (PathGuard.HasUnsafeReparsePoint(profileDirectory))
            {
                return (false, "The profile folder is a link to another location, so the picture was not saved.");
            }
            var target = Path.Combine(profileDirectory, AvatarFileName);
            // An avatar.png that is itself a link is left alone rather than replaced.
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
            {
                return (false, "The profile picture file is a link to another location, so it was not replaced.");
            }
            // A unique temp name in the same folder keeps concurrent saves apart and keeps the
            // move on one volume. Readers then see the old or the new file, never a half-written
            // one.
            var temp = Path.Combine(profileDirectory, $"avatar.{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllBytes(temp, encoded);
                File.Move(temp, target, overwrite: true);
            }
            finally
            {
                try
                {
                    // After a successful move the temp file is gone; only a failed write or move
                    // leaves one to delete.
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                    // best effort temp cleanup
                }
            }
            return (true, "Profile picture saved.");
        }
        catch (Exception)
        {
            return (false, "The profile picture could not be saved. Please try again.");
        }
    }

    /// <summary>
    /// Builds a data-URL from the stored avatar.png, or null when it is missing, oversized,
    /// unreadable or not a valid PNG.
    /// </summary>
    public static string? LoadAvatarDataUrl(string? profileDirectory)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(profileDirectory))
            {
                return null;
            }
            var path = Path.Combine(profileDirectory, AvatarFileName);
            var info = new FileInfo(path);
            // Size limits are checked before reading, so an oversized file is never loaded.
            if (!info.Exists || info.Length == 0 || info.Length > MaxAvatarBytes)
            {
                return null;
            }
            // A linked avatar.png is never read.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }
            var png = File.ReadAllBytes(path);
            // The file on disk is validated again rather than assumed to be what SaveAvatar wrote.
            if (!ValidateAvatarPng(png).Success)
            {
                return null;
            }
            return PngDataUrlPrefix + Convert.ToBase64String(png);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Deletes avatar.png from the profile folder; succeeds when it is already gone.</summary>
    public static bool RemoveAvatar(string? profileDirectory)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(profileDirectory))
            {
                // With no profile folder there is nothing to delete, which counts as success.
                return true;
            }
            var path = Path.Combine(profileDirectory, AvatarFileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // Success is judged by whether the file is gone afterwards.
            return !File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    // CRC-32 as used by PNG chunk checksums (polynomial 0xEDB88320).
    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            var value = index;
            for (var bit = 0; bit < 8; bit++)
            {
                // Bit-reflected form, shifting right. As a check, the CRC of "IEND" is 0xAE426082.
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            }
            table[index] = value;
        }
        return table;
    }

    /// <summary>CRC-32 of the bytes, the checksum PNG places at the end of every chunk.</summary>
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Starting at all ones and inverting at the end gives the PNG checksum. Empty input yields
        // 0.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }
        return crc ^ 0xFFFFFFFFu;
    }
}
