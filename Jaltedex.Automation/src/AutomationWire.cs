/*
 * Serves a single accepted connection end to end: read bytes until the head parses, check host and
 * token, read the body into memory or a temporary file, call the handler, write the response and
 * close. Authorization runs before any body byte is read, so rejected requests never fill memory
 * or disk. Parse exceptions become 4xx responses, other failures only a summary string. The
 * returned summary, such as "GET /items → 200", is what the server records as the last request.
 */
using System.Net.Sockets;

namespace Jaltedex.Automation;

/// <summary>
/// Serving one automation connection: reading a request, checking the loopback and token guards,
/// dispatching to the handler and writing the response. No UI framework types appear here.
/// </summary>
internal static class AutomationWire
{
    /// <summary>Connections handled at once; connections beyond this are closed.</summary>
    public const int MaxConcurrentConnections = 8;

    /// <summary>
    /// Buffer size for streaming file-backed response bodies; the receive size below is used for
    /// the head and for spilled request bodies.
    /// </summary>
    private const int SendChunkBytes = 1024 * 1024;
    private const int ReceiveChunkBytes = 64 * 1024;

    /// <summary>One connection: a single request and its response, then the socket is closed.</summary>
    public static async Task<string> ServeAsync(TcpClient client, string token, IAutomationRequestHandling? handler,
        CancellationToken outerToken)
    {
        // Kept outside the try so the finally deletes the temporary body file after the response
        // has been written.
        string? spillFile = null;
        try
        {
            var stream = client.GetStream();
            // The prefix holds bytes that arrived after the head in the same reads, that is the
            // start of the body.
            var (head, prefix) = await ReadHeadAsync(stream, outerToken).ConfigureAwait(false);
            if (head is null)
                return "closed before request";

            var guard = Authorize(head, token);
            if (guard is not null)
            {
                // Give the client a moment to finish sending before the rejection is written.
                try
                {
                    // A cancelled delay is swallowed so the rejection is still written.
                    await Task.Delay(250, outerToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                await WriteAsync(guard, stream, outerToken).ConfigureAwait(false);
                return $"{head.Method} {head.Path} → {guard.Status}";
            }

            var (body, spill) = await ReadBodyAsync(stream, head, prefix, outerToken).ConfigureAwait(false);
            spillFile = spill;
            var request = new AutomationRequest(head, body);
            // With no handler attached every authorized request gets 503.
            var response = handler is not null
                ? await handler.RespondAsync(request).ConfigureAwait(false)
                : AutomationError.Response(503, "server_unavailable", "No request handler is attached.");
            await WriteAsync(response, stream, outerToken).ConfigureAwait(false);
            return $"{head.Method} {head.Path} → {response.Status}";
        }
        catch (HttpParseException ex)
        {
            // Writing the 4xx is best effort; the socket may already be unusable.
            var response = ResponseFor(ex);
            try
            {
                await WriteAsync(response, client.GetStream(), outerToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            return $"malformed request → {response.Status}";
        }
        catch (Exception ex)
        {
            // Resets, cancellations and handler exceptions produce only a summary; nothing is
            // written to the client.
            return $"connection error: {ex.Message}";
        }
        finally
        {
            if (spillFile is not null)
            {
                try
                {
                    File.Delete(spillFile);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            // Runs on every path, so each connection carries exactly one request.
            client.Dispose();
        }
    }

    /// <summary>The authorization outcome: null when the request may reach the handler.</summary>
    public static HttpResponse? Authorize(HttpRequestHead head, string token)
    {
        // Checked before the token, so a wrong host gets 403 even when the token is valid.
        if (!AutomationAuth.HostHeaderIsAcceptable(head))
            return AutomationError.Response(
                403, "forbidden_host", "Requests must address 127.0.0.1 and carry no Origin header.");
        var presented = AutomationAuth.PresentedToken(head);
        // A missing token and a wrong token get the same 401 with a WWW-Authenticate: Bearer
        // header.
        if (presented is null || !AutomationAuth.TokensMatch(presented, token))
        {
            var unauthorized = AutomationError.Response(
                401, "unauthorized", "Send the token from the Automation section of Jaltedex Settings as 'Authorization: Bearer <token>'.");
            unauthorized.Headers["WWW-Authenticate"] = "Bearer";
            return unauthorized;
        }
        return null;
    }

    /// <summary>The 4xx answer for a request the parser rejected, including oversized bodies.</summary>
    public static HttpResponse ResponseFor(HttpParseException exception)
    {
        return exception.Kind switch
        {
            HttpParseErrorKind.HeadTooLarge => AutomationError.Response(
                431, "head_too_large", $"Request headers exceed {Http.MaxHeadBytes} bytes."),
            HttpParseErrorKind.BodyTooLarge => AutomationError.Response(
                413, "body_too_large",
                $"Body of {exception.DeclaredLength} bytes exceeds the {Http.MaxBodyBytes} byte limit."),
            HttpParseErrorKind.LengthRequired => AutomationError.Response(
                411, "length_required", "POST, PUT and PATCH require a Content-Length header."),
            HttpParseErrorKind.ChunkedEncodingUnsupported => AutomationError.Response(
                411, "chunked_unsupported", "Chunked transfer encoding is not supported; send a Content-Length."),
            _ => AutomationError.Response(400, "malformed_request", "The request could not be parsed as HTTP/1.1.")
        };
    }

    private static async Task<(HttpRequestHead? head, byte[] prefix)> ReadHeadAsync(NetworkStream stream,
        CancellationToken token)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[ReceiveChunkBytes];
        while (true)
        {
            // The whole buffer is reparsed after each read until the parser returns a result.
            var parsed = HttpRequestHeadParser.Parse(buffer.ToArray());
            if (parsed is { } value)
            {
                var bytes = buffer.ToArray();
                // Example: a 500-byte head followed by 200 body bytes in one read yields a
                // 200-byte remainder passed on as the body prefix.
                var remainder = new byte[bytes.Length - value.BytesConsumed];
                Array.Copy(bytes, value.BytesConsumed, remainder, 0, remainder.Length);
                return (value.Head, remainder);
            }
            var read = await stream.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false);
            // The peer closing before the head is complete is reported as "closed before request".
            if (read == 0)
                return (null, Array.Empty<byte>());
            buffer.Write(chunk, 0, read);
        }
    }

    private static async Task<(AutomationRequestBody body, string? spillFile)> ReadBodyAsync(NetworkStream stream,
        HttpRequestHead head, byte[] prefix, CancellationToken token)
    {
        var declared = head.ContentLength;
        // A missing, non-numeric, zero or negative Content-Length all mean an empty body.
        if (declared <= 0)
            return (AutomationRequestBody.Empty, null);

        // The interim response is sent only here, after authorization, so rejected clients never
        // get told to send their body.
        if (head.Header("expect")?.ToLowerInvariant().Contains("100-continue") is true)
        {
            var continueResponse = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            await stream.WriteAsync(continueResponse, 0, continueResponse.Length, token).ConfigureAwait(false);
        }

        // Bodies up to 4 MiB are held in memory; larger ones go to a temporary file.
        if (declared <= Http.BodySpillThreshold)
        {
            var data = new byte[declared];
            // The prefix can hold more than the declared length; example: declared 10 with a
            // 15-byte prefix copies only 10.
            var counted = (int)Math.Min(prefix.Length, declared);
            Array.Copy(prefix, data, counted);
            var total = counted;
            while (total < declared)
            {
                var read = await stream.ReadAsync(data, total, (int)(declared - total), token).ConfigureAwait(false);
                if (read == 0)
                    break;
                total += read;
            }
            // If the peer closes early the body is shortened to what arrived; declared 100 with 60
            // received gives a 60-byte body.
            if (total < data.Length)
                Array.Resize(ref data, total);
            return (AutomationRequestBody.FromData(data), null);
        }

        // A GUID in the name keeps concurrent uploads from sharing a file.
        var spillPath = Path.Combine(Path.GetTempPath(), $"jaltedex-upload-{Guid.NewGuid():N}");
        long written = 0;
        try
        {
            await using (var file = new FileStream(spillPath, FileMode.Create, FileAccess.Write))
            {
                if (prefix.Length > 0)
                {
                    var counted = (int)Math.Min(prefix.Length, declared);
                    await file.WriteAsync(prefix.AsMemory(0, counted), token).ConfigureAwait(false);
                    written += counted;
                }
                var chunk = new byte[ReceiveChunkBytes];
                while (written < declared)
                {
                    // Capping each read at the bytes still owed keeps anything past the declared
                    // body unread on the socket.
                    var wanted = (int)Math.Min(chunk.Length, declared - written);
                    var read = await stream.ReadAsync(chunk, 0, wanted, token).ConfigureAwait(false);
                    if (read == 0)
                        break;
                    await file.WriteAsync(chunk.AsMemory(0, read), token).ConfigureAwait(false);
                    written += read;
                }
            }
        }
        catch
        {
            // A body cut off by a reset or a cancellation leaves no partial spill file behind.
            File.Delete(spillPath);
            throw;
        }
        // Written can be below the declared length when the peer closed early.
        return (AutomationRequestBody.FromFile(spillPath, written), spillPath);
    }

    private static async Task WriteAsync(HttpResponse response, NetworkStream stream, CancellationToken token)
    {
        var head = response.HeadData();
        await stream.WriteAsync(head, 0, head.Length, token).ConfigureAwait(false);
        // Responses flagged to omit a body send the head only.
        if (response.OmitsBody)
            return;

        switch (response.Body.Kind)
        {
            case HttpBodyKind.Data:
                if (response.Body.Data is { Length: > 0 } data)
                    await stream.WriteAsync(data, 0, data.Length, token).ConfigureAwait(false);
                break;
            case HttpBodyKind.File:
                // File bodies are streamed in 1 MiB chunks rather than loaded whole.
                await using (var file = new FileStream(response.Body.FilePath!, FileMode.Open, FileAccess.Read))
                {
                    var buffer = new byte[SendChunkBytes];
                    int read;
                    while ((read = await file.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        await stream.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                }
                break;
        }
    }
}
