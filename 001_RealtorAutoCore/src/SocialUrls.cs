/*
 * Validates a pasted Instagram or Threads post link and returns one canonical https URL. Any other
 * input throws an ArgumentException with a user-facing message.
 */
using System.Text.RegularExpressions;
namespace RealtorAuto.Core;
public static class SocialUrls
{
    public static string Canonical(SocialPlatform platform,string value,string? username=null)
    {
        SocialText.Limit(platform);
        // Rejects links longer than 2000 characters, non-https schemes, embedded credentials and
        // explicit non-default ports.
        if(value.Length>2000||!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.UserInfo.Length>0||!uri.IsDefaultPort)throw new ArgumentException("請貼上這篇貼文的 HTTPS 固定網址。");
        var path=uri.AbsolutePath.TrimEnd('/');
        if(platform==SocialPlatform.Instagram)
        {
            if((uri.Host is not("instagram.com"or"www.instagram.com"))||!Regex.IsMatch(path,@"\A/p/[A-Za-z0-9_-]{1,120}\z"))throw new ArgumentException("請使用 Instagram 照片貼文的固定網址，例如 instagram.com/p/貼文代碼/。");
            return "https://www.instagram.com"+path+"/";
        }
        var match=Regex.Match(path,@"\A/@([A-Za-z0-9_.]{1,64})/post/([A-Za-z0-9_-]{1,120})\z");
        // Both threads.com and threads.net hosts are accepted. When a username is given, it must
        // match the @handle ignoring case.
        if((uri.Host is not("threads.com"or"www.threads.com"or"threads.net"or"www.threads.net"))||!match.Success||username is not null&&!string.Equals(match.Groups[1].Value,username,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("請使用這個 Threads 帳號的固定貼文網址，網址需包含 @帳號/post/貼文代碼。");
        return $"https://www.threads.com/@{match.Groups[1].Value.ToLowerInvariant()}/post/{match.Groups[2].Value}";
    }
}
