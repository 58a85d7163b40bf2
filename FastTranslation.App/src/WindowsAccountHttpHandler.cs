using System.Net.Http;

namespace FastTranslation.App;

/// <summary>
/// The account server's handler for non-loopback hosts: WinHTTP with the proxy that Windows itself
/// is set to use (the Internet Options proxy, PAC scripts included).
/// </summary>
public sealed class WindowsAccountHttpHandler : DelegatingHandler
{
    public WindowsAccountHttpHandler()
        : base(new WinHttpHandler { WindowsProxyUsePolicy = WindowsProxyUsePolicy.UseWinInetProxy })
    {
    }
}
