using System;

namespace Brarovo.Front.Api.MonitoringAgent.Core.Remote
{
    // Adapts screen-sharing quality to measured throughput instead of holding a
    // fixed level. The (quality, maxWidth, fps) triple defines one "level" —
    // each parameter has its own ceiling and hard floor; when the channel is
    // too slow the level is stepped DOWN toward those floors (quality first,
    // then width, then fps), and when there is spare budget it is stepped back
    // UP to the ceiling (fps first, then width, then quality).
    //
    // Every cycle feeds OnFrameSent, which compares the per-frame budget
    // (1 / fps) with how long that frame actually took.
    sealed class AdaptiveScreenQuality
    {
        public const int MinQuality = 25;
        public const int MinWidth = 640;
        public const int QualityStep = 15;
        public const double WidthStep = 0.75;

        const double SlowSendMs = 200;
        const double FastSendMs = 60;
        const int SlowFramesToDegrade = 2;
        const int FastFramesToImprove = 12;

        int _slowFrames;
        int _fastFrames;

        public AdaptiveScreenQuality(int quality, int maxWidth, int fps)
        {
            // The ceilings start at zero and fps is raised to at least 1, so this first call never
            // takes the unchanged-ceiling return.
            SetCeiling(quality, maxWidth, fps);
        }

        public int CeilingQuality { get; private set; }

        public int CeilingWidth { get; private set; }

        public int CeilingFps { get; private set; }

        public int Quality { get; private set; }

        public int MaxWidth { get; private set; }

        public int Fps { get; private set; }

        public bool IsDegraded => Quality < CeilingQuality || MaxWidth < CeilingWidth || Fps < CeilingFps;

        public TimeSpan Interval => TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, Fps));

        public void SetCeiling(int quality, int maxWidth, int fps)
        {
            // Clamped before the comparison, so repeating a call with fps 0 matches the stored 1.
            fps = Math.Max(1, fps);

            // A changed ceiling resets the level and the counters.
            if (quality == CeilingQuality && maxWidth == CeilingWidth && fps == CeilingFps)
            {
                return;
            }

            CeilingQuality = quality;
            CeilingWidth = maxWidth;
            CeilingFps = Math.Max(1, fps);

            Quality = quality;
            MaxWidth = maxWidth;
            Fps = CeilingFps;

            _slowFrames = 0;
            _fastFrames = 0;
        }

        /// <summary>
        /// Returns true only when a level setting changed. Two consecutive slow frames step down
        /// and twelve consecutive fast frames step up. Any frame in between breaks both streaks.
        /// </summary>
        public bool OnFrameSent(TimeSpan sendTime)
        {
            var interval = Interval.TotalMilliseconds;
            var send = sendTime.TotalMilliseconds;

            // Thresholds scale with the frame interval but have absolute floors. At 10 fps (100
            // ms) a send is slow above 200 ms and fast below 60 ms. At 2 fps (500 ms) it is slow
            // above 750 ms and fast below 200 ms.
            if (send > Math.Max(interval * 1.5, SlowSendMs))
            {
                _fastFrames = 0;
                if (++_slowFrames >= SlowFramesToDegrade)
                {
                    _slowFrames = 0;
                    return Degrade();
                }
            }
            else
            {
                _slowFrames = 0;

                if (send < Math.Max(interval * 0.4, FastSendMs) && ++_fastFrames >= FastFramesToImprove)
                {
                    _fastFrames = 0;
                    return Improve();
                }
                if (send >= Math.Max(interval * 0.4, FastSendMs))
                {
                    _fastFrames = 0;
                }
            }

            return false;
        }

        bool Degrade()
        {
            if (Quality > MinQuality)
            {
                Quality = Math.Max(MinQuality, Quality - QualityStep);
                return true;
            }

            if (MaxWidth > MinWidth)
            {
                // 1920 steps to 1440, 1080, 810, then 640, because 607 is clamped to the floor.
                MaxWidth = Math.Max(MinWidth, (int)(MaxWidth * WidthStep));
                return true;
            }

            const int MinFps = 1;
            if (Fps > MinFps)
            {
                Fps = Math.Max(MinFps, Fps / 2);
                return true;
            }

            // Every setting is at its floor, so nothing changed.
            return false;
        }

        bool Improve()
        {
            if (Fps < CeilingFps)
            {
                // Fps doubles back up from the floor, for example 1, 2, 4, 8, then capped at a
                // ceiling of 15.
                Fps = Math.Min(CeilingFps, Fps * 2);
                return true;
            }

            if (MaxWidth < CeilingWidth)
            {
                // Rounding up means the way back is not exact: 640 returns as 854, 1139, 1519,
                // then the ceiling.
                MaxWidth = Math.Min(CeilingWidth, (int)Math.Ceiling(MaxWidth / WidthStep));
                return true;
            }

            if (Quality < CeilingQuality)
            {
                Quality = Math.Min(CeilingQuality, Quality + QualityStep);
                return true;
            }

            return false;
        }
    }
}
