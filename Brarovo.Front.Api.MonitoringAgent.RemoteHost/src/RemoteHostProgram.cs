using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.MonitoringAgent.Core.Remote
{
    /// <summary>
    /// Удалённый экран: подключается к relay облака (--relay, --token), пока зритель подключён —
    /// снимает экран, ужимает до MaxWidth, кодирует JPEG с Quality и шлёт кадры с темпом
    /// AdaptiveScreenQuality. Завершается, когда relay закрыл сессию или недоступен.
    /// </summary>
    internal static class RemoteHostProgram
    {
        private static readonly TimeSpan StandbyPoll = TimeSpan.FromSeconds(1);

        public static int Run(string[] args)
        {
            string relay = Arg(args, "--relay");
            if (string.IsNullOrWhiteSpace(relay))
            {
                Console.Error.WriteLine("usage: MonitoringAgent.RemoteHost --relay <url> [--token <t>] [--quality 60] [--max-width 1280] [--fps 5]");
                return 2;
            }

            var quality = new AdaptiveScreenQuality(
                IntArg(args, "--quality", 60),
                IntArg(args, "--max-width", 1280),
                IntArg(args, "--fps", 5));
            HttpRemoteChannel channel = null;
            channel = new HttpRemoteChannel(relay, Arg(args, "--token"), request => OnRequest(channel, quality, request));
            using (channel)
            {
                channel.Log("RemoteHost → " + relay);
                var code = RunLoop(channel, quality, CaptureJpeg).GetAwaiter().GetResult();
                channel.Log("RemoteHost завершён");
                return code;
            }
        }

        /// <summary>Цикл кадров: в ожидании зрителя — только опрос relay, при зрителе — кадр за кадром.</summary>
        internal static async Task<int> RunLoop(IRemoteChannel channel, AdaptiveScreenQuality quality, Func<int, int, MemoryStream> capture)
        {
            await channel.SendJsonAsync(new { type = "hello", quality = quality.Quality, maxWidth = quality.MaxWidth, fps = quality.Fps });
            while (!channel.Token.IsCancellationRequested)
            {
                if (!channel.ViewerConnected)
                {
                    await Delay(StandbyPoll, channel);
                    await channel.SendJsonAsync(new { type = "standby" });
                    continue;
                }

                var frameTime = Stopwatch.StartNew();
                using (var frame = capture(quality.MaxWidth, quality.Quality))
                    await channel.SendBinaryAsync(frame.GetBuffer(), (int)frame.Length);

                if (quality.OnFrameSent(frameTime.Elapsed))
                {
                    channel.Log("уровень: quality=" + quality.Quality + " width=" + quality.MaxWidth + " fps=" + quality.Fps);
                    await channel.SendJsonAsync(new
                    {
                        type = "level",
                        quality = quality.Quality,
                        maxWidth = quality.MaxWidth,
                        fps = quality.Fps,
                        degraded = quality.IsDegraded
                    });
                }

                var rest = quality.Interval - frameTime.Elapsed;
                if (rest > TimeSpan.Zero)
                    await Delay(rest, channel);
            }

            return 0;
        }

        /// <summary>Запрос зрителя: settings меняет потолок качества; прочее — ошибка по rid.</summary>
        private static void OnRequest(IRemoteChannel channel, AdaptiveScreenQuality quality, JObject request)
        {
            var rid = request.Value<string>("rid");
            var type = request.Value<string>("type");
            if (!string.Equals(type, "settings", StringComparison.OrdinalIgnoreCase))
            {
                channel.SendErrorAsync(rid, "неподдерживаемый запрос: " + (type ?? "?")).GetAwaiter().GetResult();
                return;
            }

            quality.SetCeiling(
                request.Value<int?>("quality") ?? quality.CeilingQuality,
                request.Value<int?>("maxWidth") ?? quality.CeilingWidth,
                request.Value<int?>("fps") ?? quality.CeilingFps);
        }

        private static MemoryStream CaptureJpeg(int maxWidth, int jpegQuality)
        {
            var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            using (var shot = new Bitmap(bounds.Width, bounds.Height))
            {
                using (var g = Graphics.FromImage(shot))
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);

                var width = Math.Min(maxWidth, bounds.Width);
                using (var scaled = new Bitmap(shot, width, Math.Max(1, bounds.Height * width / bounds.Width)))
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)jpegQuality);
                    var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var output = new MemoryStream();
                    scaled.Save(output, jpeg, parameters);
                    return output;
                }
            }
        }

        private static async Task Delay(TimeSpan delay, IRemoteChannel channel)
        {
            try { await Task.Delay(delay, channel.Token); }
            catch (TaskCanceledException) { }
        }

        private static string Arg(string[] args, string name)
        {
            var i = Array.FindIndex(args ?? new string[0], a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        private static int IntArg(string[] args, string name, int fallback)
        {
            return int.TryParse(Arg(args, name), out var value) ? value : fallback;
        }
    }
}
