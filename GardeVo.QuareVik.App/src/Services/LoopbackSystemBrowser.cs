using Duende.IdentityModel.OidcClient.Browser;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// Desktop sign-in handler. It launches the operating-system default browser
/// and receives the redirect on the configured loopback callback URI.
/// It does not open a WebView.
/// </summary>
public sealed class LoopbackSystemBrowser : IBrowser
{
    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        // Only a loopback callback is accepted, because the HttpListener below can only receive
        // the redirect on this machine; any other URI fails before a browser opens.
        if (!Uri.TryCreate(options.EndUrl, UriKind.Absolute, out var callbackUri) || !callbackUri.IsLoopback)
        {
            return Error(BrowserResultType.UnknownError, "The configured GardeVo callback is not a loopback URI.");
        }

        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(EnsurePrefix(callbackUri));

        try
        {
            // The listener starts before the browser launches so a fast redirect cannot arrive
            // before anything is listening.
            listener.Start();

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = options.StartUrl,
                UseShellExecute = true,
            });

            // WaitAsync raises TimeoutException when options.Timeout elapses and
            // OperationCanceledException on cancellation; the catch blocks below map these to
            // Timeout and UserCancel.
            var context = await listener.GetContextAsync().WaitAsync(options.Timeout, cancellationToken);
            // The full callback URL, query included, is passed back as the response so the client
            // can read the authorization reply from it.
            var responseUri = context.Request.Url?.AbsoluteUri;
            await WriteResponseAsync(context.Response, cancellationToken);

            return string.IsNullOrWhiteSpace(responseUri)
                ? Error(BrowserResultType.HttpError, "GardeVo returned an empty callback.")
                : new BrowserResult { ResultType = BrowserResultType.Success, Response = responseUri };
        }
        catch (OperationCanceledException)
        {
            return Error(BrowserResultType.UserCancel, "GardeVo sign-in was cancelled.");
        }
        catch (TimeoutException)
        {
            return Error(BrowserResultType.Timeout, "GardeVo sign-in timed out.");
        }
        catch (Exception exception) when (exception is System.Net.HttpListenerException or InvalidOperationException)
        {
            return Error(BrowserResultType.UnknownError, $"Unable to receive the GardeVo callback ({exception.GetType().Name}).");
        }
        finally
        {
            // Stop runs only when Start succeeded, because a failed Start leaves the listener not
            // listening.
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }
    }

    private static string EnsurePrefix(Uri callbackUri)
    {
        var normalized = new UriBuilder(callbackUri) { Query = string.Empty, Fragment = string.Empty }.Uri.AbsoluteUri;
        return normalized.EndsWith("/", StringComparison.Ordinal) ? normalized : normalized + "/";
    }

    private static async Task WriteResponseAsync(System.Net.HttpListenerResponse response, CancellationToken cancellationToken)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(
            "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>QuareVik connected</title></head>\n" +
            "<body style=\"font-family:system-ui;margin:3rem;max-width:42rem\"><h1>Return to QuareVik</h1>\n" +
            "<p>GardeVo sign-in is complete. You can close this browser tab.</p></body></html>");
        response.StatusCode = (int)System.Net.HttpStatusCode.OK;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body, cancellationToken);
        response.Close();
    }

    private static BrowserResult Error(BrowserResultType type, string error) => new()
    {
        ResultType = type,
        Error = error,
    };
}
