using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>One picture a tool produced, as PNG under the size limits.</summary>
    /// <param name="Png">The PNG bytes.</param>
    /// <param name="Width">Width in pixels after any downscaling.</param>
    /// <param name="Height">Height in pixels after any downscaling.</param>
    /// <param name="Caption">What the picture shows, short.</param>
    /// <param name="Note">One line on any downscaling, for the record.</param>
    public sealed record ToolImage(byte[] Png, int Width, int Height, string Caption, string Note = null);

    /// <summary>
    /// What a sketching tool returns: its numbers, the JSON that goes back either
    /// way, and the pictures behind them. <see cref="ToolImages.ToResult"/> is the one
    /// place that decides what to do with the pictures for the pipe the request came in
    /// on, so every sketching tool degrades the same way.
    /// </summary>
    /// <param name="Payload">The JSON payload; always sent, pictures either way.</param>
    /// <param name="Images">The pictures, in the order to deal with them.</param>
    public sealed record ImageToolResult(object Payload, IReadOnlyList<ToolImage> Images = null);

    /// <summary>
    /// Turns bitmaps into what the server hands back as images: refused when too
    /// big, kept under one size and one count, with a file and a link beside every
    /// picture that is not sent.
    /// </summary>
    public static class ToolImages
    {
        /// <summary>Longest side in pixels; larger pictures are downscaled to fit.</summary>
        public const int MaxLongSidePx = 1600;
        /// <summary>Largest PNG in bytes; bigger is downscaled further, then refused.</summary>
        public const int MaxBytes = 400 * 1024;
        /// <summary>At most this many pictures go back per result.</summary>
        public const int MaxImages = 3;
        /// <summary>The PNG MIME type, for the result blocks and the stored resources.</summary>
        public const string MimeType = "image/png";

        /// <summary>Never downscale below this many pixels on the long side.</summary>
        private const int MinLongSidePx = 200;

        /// <summary>Encodes a bitmap as PNG under the limits, downscaling until it fits, with a note.</summary>
        /// <param name="bitmap">The picture.</param>
        /// <param name="caption">What it shows.</param>
        public static ToolImage FromBitmap(Bitmap bitmap, string caption)
        {
            if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
            int width = bitmap.Width, height = bitmap.Height;
            var notes = new List<string>();

            double scale = 1.0;
            int longest = Math.Max(width, height);
            if (longest > MaxLongSidePx)
            {
                // The ratio brings the long side to exactly MaxLongSidePx. E.g. 4000 x 2000 gives
                // 0.4, so 1600 x 800.
                scale = (double)MaxLongSidePx / longest;
                notes.Add($"over {MaxLongSidePx} px");
            }

            byte[] png = Encode(bitmap, scale, out width, out height);
            // Each pass shrinks to 80% of the previous scale and encodes again from the original
            // bitmap, not from the last result. The loop stops once the long side is at or under
            // MinLongSidePx, so a picture that is still too big there falls through to the throw.
            while (png.Length > MaxBytes && Math.Max(width, height) > MinLongSidePx)
            {
                scale *= 0.8;
                png = Encode(bitmap, scale, out width, out height);
                // The KB reason is added only once, however many passes the loop makes.
                if (!notes.Contains($"over {MaxBytes / 1024} KB")) notes.Add($"over {MaxBytes / 1024} KB");
            }
            // This is reached only when even the smallest size tried is over MaxBytes; a picture
            // that fits is never refused.
            if (png.Length > MaxBytes)
            {
                throw new InvalidOperationException($"The picture '{caption}' is {png.Length / 1024} KB even at {width} x {height} px, over the {MaxBytes / 1024} KB limit; draw less detail.");
            }

            // The note reports the bitmap's own size next to the final size, so it covers the
            // long-side cut and the byte cut together.
            string note = notes.Count == 0 ? null : $"downscaled from {bitmap.Width} x {bitmap.Height} px to {width} x {height} px: {string.Join(" and ", notes)}";
            return new ToolImage(png, width, height, caption, note);
        }

        /// <summary>Takes PNG bytes as they are, downscaling only when they break the limits, which is rare for a PNG.</summary>
        /// <param name="data">PNG bytes.</param>
        /// <param name="caption">What they show.</param>
        public static ToolImage FromPng(byte[] data, string caption)
        {
            if (data == null || data.Length == 0) throw new ArgumentException("The picture is empty.");

            using (var stream = new MemoryStream(data))
            using (var image = Image.FromStream(stream))
            {
                // The bytes pass through unchanged only if they are really PNG and within both
                // limits. Anything else, another format included, is re-encoded through
                // FromBitmap.
                bool withinLimits = image.RawFormat.Equals(ImageFormat.Png) && data.Length <= MaxBytes && Math.Max(image.Width, image.Height) <= MaxLongSidePx;
                if (withinLimits) return new ToolImage(data, image.Width, image.Height, caption);
                // The copy is made while the stream is still open, because GDI+ needs the stream
                // for as long as the Image lives.
                using (var bitmap = new Bitmap(image)) return FromBitmap(bitmap, caption);
            }
        }

        /// <summary>
        /// Builds the <c>CallToolResult</c> every sketching tool returns. With
        /// <c>features.Images</c> the pictures go on the wire, up to
        /// <see cref="MaxImages"/>, and the JSON gets a small "sent" inside each one;
        /// otherwise each picture is linked as an MCP resource, named in the JSON and
        /// written to the output folder, and the JSON says what happened.
        /// </summary>
        /// <param name="result">The pictures and the payload.</param>
        /// <param name="features">What the client can take; see <see cref="ClientFeatures"/>.</param>
        /// <param name="store">Where the pictures are kept; see <see cref="SketchStore"/>.</param>
        /// <param name="toolName">The tool name, on its resource annotations.</param>
        public static ModelContextProtocol.Protocol.CallToolResult ToResult(ImageToolResult result, ClientFeatures features, SketchStore store, string toolName)
        {
            // Serializing with the runtime type keeps a derived payload's own properties. A null
            // payload becomes a null node, which the next line wraps under "result".
            var json = System.Text.Json.JsonSerializer.SerializeToNode(result.Payload, result.Payload?.GetType() ?? typeof(object), ToolJson.Options);
            // Anything that is not a JSON object is wrapped, so "images" and "imagesNote" always
            // have an object to go into.
            var payloadObject = json as JsonObject ?? new JsonObject { ["result"] = json };

            var manifest = new JsonArray();
            var blocks = new List<ModelContextProtocol.Protocol.ContentBlock>();
            var links = new List<ModelContextProtocol.Protocol.ContentBlock>();
            int sentCount = 0, overCap = 0;

            foreach (ToolImage image in result.Images ?? Array.Empty<ToolImage>())
            {
                // Every picture is stored, even one sent inline, so its uri in the manifest can
                // always be read.
                var stored = store.Add(image.Png, MimeType, image.Caption, image.Width, image.Height, toolName);
                var entry = new JsonObject
                {
                    ["uri"] = stored.Uri,
                    ["caption"] = image.Caption,
                    ["widthPx"] = image.Width,
                    ["heightPx"] = image.Height,
                    ["bytes"] = image.Png.Length,
                };
                if (image.Note != null) entry["note"] = image.Note;

                // Pictures past MaxImages follow the same link and file path as when the client
                // takes no images, in the order given.
                if (features.Images && sentCount < MaxImages)
                {
                    blocks.Add(ModelContextProtocol.Protocol.ImageContentBlock.FromBytes(image.Png, MimeType));
                    entry["sent"] = true;
                    sentCount++;
                }
                else
                {
                    entry["sent"] = false;
                    // Only pictures left out by the cap are counted here; when images are off, the
                    // note below explains every link instead.
                    if (features.Images) overCap++;
                    links.Add(new ModelContextProtocol.Protocol.ResourceLinkBlock
                    {
                        Uri = stored.Uri,
                        Name = "sketch-" + stored.Id,
                        Title = image.Caption,
                        Description = "The picture as PNG, kept 10 minutes. " + image.Caption,
                        MimeType = MimeType,
                        Size = image.Png.Length,
                    });
                    var folder = store.OutputFolder;
                    if (folder != null)
                    {
                        // A failed write goes into the entry rather than throwing, so the result
                        // still returns with its link.
                        if (TryWrite(folder, stored, out var file, out var error)) entry["file"] = file;
                        else entry["fileError"] = error;
                    }
                }
                manifest.Add(entry);
            }

            if (manifest.Count > 0)
            {
                payloadObject["images"] = manifest;
                if (!features.Images)
                    payloadObject["imagesNote"] = "Pictures are not sent in results on this server (output.images is off); each is linked as a resource (read its uri) for 10 minutes" + (store.OutputFolder == null ? "." : " and written as a PNG to " + store.OutputFolder + ".")
                        + (store.IgnoredOutputFolder == null ? string.Empty : " output.folder " + store.IgnoredOutputFolder + " is not used: pictures are written only to a rooted local folder, not a relative path or a network share.");
                else if (overCap > 0)
                    payloadObject["imagesNote"] = $"Only {MaxImages} pictures are sent per result; the other {overCap} are linked as resources (read their uri) for 10 minutes.";
            }

            // The JSON block goes after the inline pictures and before the links, so the manifest
            // sits between them.
            blocks.Add(new ModelContextProtocol.Protocol.TextContentBlock { Text = payloadObject.ToJsonString(ToolJson.Options) });
            blocks.AddRange(links);
            // The notification is sent only when something was stored.
            if (manifest.Count > 0) NotifyResourcesChanged();

            return new ModelContextProtocol.Protocol.CallToolResult { Content = blocks };
        }

        /// <summary>
        /// Tells the client the resource list changed, so a client that reads on the
        /// notification re-reads it; failures are swallowed.
        /// </summary>
        private static void NotifyResourcesChanged()
        {
            try
            {
                var server = ToolCallContext.Current?.Server;
                if (server == null) return;
                // This is not awaited. The continuation only reads the exception of a faulted
                // send, so the fault counts as observed and is not raised later as unobserved.
                var task = server.SendNotificationAsync("notifications/resources/list_changed");
                task.ContinueWith(
                    t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Result for a tool whose only picture is the PNG bytes it read itself, with the JSON payload.</summary>
        /// <param name="png">The PNG bytes.</param>
        /// <param name="caption">What it shows.</param>
        /// <param name="payload">JSON the caller sees next to it.</param>
        /// <param name="features">What the client can take.</param>
        /// <param name="store">Where the picture is kept.</param>
        /// <param name="toolName">The tool name, on its resource annotations.</param>
        public static ModelContextProtocol.Protocol.CallToolResult Png(byte[] png, string caption, object payload, ClientFeatures features, SketchStore store, string toolName)
        {
            return ToResult(new ImageToolResult(payload, new[] { FromPng(png, caption) }), features, store, toolName);
        }

        /// <summary>Pictures and bytes a finished result carries, for the log line; zero if it carries none.</summary>
        /// <param name="result">The result a tool returned, or null when the args did not parse.</param>
        public static (int Count, long Bytes) Measure(ModelContextProtocol.Protocol.CallToolResult result)
        {
            int count = 0;
            long bytes = 0;
            foreach (var block in result?.Content ?? new List<ModelContextProtocol.Protocol.ContentBlock>())
            {
                if (!(block is ModelContextProtocol.Protocol.ImageContentBlock image)) continue;
                count++;
                // One block that cannot be decoded counts as a picture but adds no bytes, so Bytes
                // can be lower than what was actually sent.
                try { bytes += image.DecodedData.Length; } catch (Exception) { } // not base64 after all; count it, size unknown
            }
            return (count, bytes);
        }

        /// <summary>Renders the bitmap at a scale as PNG; JPEG is never wanted for line drawings, which compress badly as JPEG and blur where they matter.</summary>
        /// <param name="source">The picture.</param>
        /// <param name="scale">Factor under 1 to shrink, 1 to keep as is.</param>
        /// <param name="width">Width used, out.</param>
        /// <param name="height">Height used, out.</param>
        private static byte[] Encode(Bitmap source, double scale, out int width, out int height)
        {
            // Rounding can reach zero for a thin picture at a small scale; 1 px is the floor. E.g.
            // 1600 x 3 at scale 0.1 gives 160 x 0.3, so height becomes 1.
            width = Math.Max(1, (int)Math.Round(source.Width * scale));
            height = Math.Max(1, (int)Math.Round(source.Height * scale));

            using (var stream = new MemoryStream())
            {
                // At scale 1, and whenever rounding lands back on the source size, the source is
                // saved untouched with its own pixel format, alpha included.
                if (width == source.Width && height == source.Height)
                {
                    source.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
                // The shrunk copy has no alpha channel, so transparent areas come out white from
                // the Clear below, not black.
                using (var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                {
                    using (var graphics = Graphics.FromImage(scaled))
                    {
                        graphics.Clear(Color.White);
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.DrawImage(source, new Rectangle(0, 0, width, height));
                    }
                    scaled.Save(stream, ImageFormat.Png);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Writes the PNG under its tool name, local time and sketch ID, for the agent
        /// that can hand neither the image nor its resource to its model.
        /// </summary>
        /// <param name="folder">Where it goes.</param>
        /// <param name="stored">The stored picture.</param>
        /// <param name="file">Full path, out.</param>
        /// <param name="error">What went wrong, out; null when written.</param>
        private static bool TryWrite(string folder, SketchStore.StoredSketch stored, out string file, out string error)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Any character that is not a letter, a digit, '-' or '_' becomes '_', so the tool
                // name cannot add a folder separator or an invalid character to the path.
                var safeTool = new string((stored.Tool ?? "sketch").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
                // The stamp uses invariant culture so the file name does not depend on the
                // machine's locale. The sketch ID keeps two pictures from the same second apart.
                file = Path.Combine(folder, $"{safeTool}-{stored.CreatedUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}-{stored.Id}.png");
                File.WriteAllBytes(file, stored.Data);
                error = null;
                return true;
            }
            catch (Exception e)
            {
                file = null;
                error = "The PNG could not be written to " + folder + ": " + e.Message;
                return false;
            }
        }
    }
}
