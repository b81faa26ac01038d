/*
 * Turns a source photo into a 1080-pixel square JPEG on white, stores it once per content hash,
 * and checks such photos on both sides of an upload. Square scales the photo, encodes it at
 * quality 90 and names the file by the SHA-256 hex of the bytes. Upload packs those bytes as
 * Base64 with that hash, and Decode reverses this, rejecting anything but an intact 1080-square
 * JPEG that matches its hash.
 */
using System.Security.Cryptography;
using SkiaSharp;

namespace RealtorAuto.Core;

public static class SocialMedia
{
    /// <summary>
    /// Serves both as the canvas edge in Square and as the exact width and height Decode demands.
    /// </summary>
    public const int Size = 1080;
    public const int MaxPhotoBytes = 8 * 1024 * 1024;
    public const int MaxPackageBytes = 40 * 1024 * 1024;

    public static PhotoFile Square(string source, string outputDirectory)
    {
        using var photo = MarketingMedia.ReadPhoto(source);
        using var bitmap = new SKBitmap(Size, Size, false);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // Fits the whole photo inside the square without cropping: a 2160×1440 photo gets
            // scale 0.5 and is drawn at 1080×720 in the rect (0, 180, 1080, 900).
            var scale = Math.Min((float)Size / photo.Width, (float)Size / photo.Height);
            var width = photo.Width * scale;
            var height = photo.Height * scale;
            canvas.DrawBitmap(photo, new SKRect((Size - width) / 2, (Size - height) / 2, (Size + width) / 2, (Size + height) / 2), new SKSamplingOptions(SKFilterMode.Linear));
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        var bytes = encoded.ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        Directory.CreateDirectory(outputDirectory);
        var target = Path.Combine(outputDirectory, $"{hash}.jpg");
        // Identical output reuses the existing file; otherwise a unique temp file is moved in
        // without overwrite, a concurrent writer of the same hash is tolerated, and the temp file
        // is removed either way.
        if (!File.Exists(target))
        {
            var temporary = Path.Combine(outputDirectory, $"{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllBytes(temporary, bytes);
                try { File.Move(temporary, target, false); }
                catch (IOException) when (File.Exists(target)) { }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        var output = new PhotoFile(Path.GetFullPath(target), hash, bytes.LongLength);
        PublicationService.VerifyPhoto(output);
        return output;
    }

    public static SocialUploadPhoto Upload(PhotoFile photo)
    {
        PublicationService.VerifyPhoto(photo);
        if (photo.Size is < 1 or > MaxPhotoBytes) throw new InvalidDataException("發布照片超過 8 MB，請重新準備。");
        return new SocialUploadPhoto(photo.Sha256, Convert.ToBase64String(File.ReadAllBytes(photo.Path)));
    }

    public static byte[] Decode(SocialUploadPhoto photo)
    {
        // Rejects oversized text before decoding allocates the byte array.
        if (photo.JpegBase64.Length > 11184828) throw new InvalidDataException("發布照片超過 8 MB。");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(photo.JpegBase64); }
        catch (FormatException) { throw new InvalidDataException("照片內容不是有效的 Base64。"); }
        if (bytes.Length is < 4 or > MaxPhotoBytes || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), photo.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("照片格式或固定內容校驗失敗。");
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null || codec.EncodedFormat != SKEncodedImageFormat.Jpeg || codec.Info.Width != Size || codec.Info.Height != Size) throw new InvalidDataException("請使用預覽中已保持比例整理的正方形 JPEG 照片。");
        using var bitmap = new SKBitmap(new SKImageInfo(Size, Size, SKColorType.Rgba8888, SKAlphaType.Opaque));
        // Decoding every pixel catches truncated or corrupt data that the header checks let
        // through; the pixels are then discarded.
        if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) throw new InvalidDataException("照片不完整或已損毀。");
        return bytes;
    }
}
