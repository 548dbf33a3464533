using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Бюджет тяжёлых поисков. Режим выбирается сам по сглаженной частоте кадров: чем тяжелее игре, тем меньше
    /// поисков работы за кадр, тем реже думают работники и дальние викинги, тем дольше пауза после пустого поиска.
    /// </summary>
    internal static class Performance
    {
        internal enum Mode
        {
            Quality,
            Balanced,
            Low
        }

        private static int s_frame = -1;
        private static int s_searches;
        /// <summary>
        /// Starts by assuming 60 fps, so the first frames begin in Quality mode.
        /// </summary>
        private static float s_frameSeconds = 1f / 60f;
        private static Mode s_mode = Mode.Quality;

        internal static Mode Current
        {
            get
            {
                Refresh();
                return s_mode;
            }
        }

        /// <summary>Пауза перед новым поиском работы, если прошлый ничего не нашёл.</summary>
        internal static float IdleRetrySeconds => Current == Mode.Quality ? 3f : Current == Mode.Balanced ? 5f : 8f;

        /// <summary>Как часто думает работник дома.</summary>
        internal static float WorkerThinkSeconds => Current == Mode.Quality ? 0.5f : Current == Mode.Balanced ? 0.75f : 1f;

        /// <summary>Как часто думает викинг, рядом с которым нет игроков.</summary>
        internal static float FarThinkSeconds => Current == Mode.Quality ? 0.75f : Current == Mode.Balanced ? 1f : 1.5f;

        /// <summary>Взять один тяжёлый поиск из бюджета этого кадра; false — бюджет кончился, искать в следующем.</summary>
        internal static bool TakeSearch()
        {
            Refresh();
            // Heavy searches allowed per frame: 4 in Quality, 2 in Balanced, 1 in Low.
            int budget = s_mode == Mode.Quality ? 4 : s_mode == Mode.Balanced ? 2 : 1;
            if (s_searches >= budget)
            {
                return false;
            }
            s_searches++;
            return true;
        }

        // Раз в кадр: новый бюджет и режим по сглаженному времени кадра (с запасом, чтобы режим не дрожал на границе).
        private static void Refresh()
        {
            // Runs at most once per frame. Later calls in the same frame keep the search count, so
            // the budget is shared by every caller that frame.
            if (Time.frameCount == s_frame)
            {
                return;
            }
            s_frame = Time.frameCount;
            s_searches = 0;
            // Frames of zero length, and stalls of a second or more such as loading hitches, are
            // left out of the average so one hitch cannot force Low mode.
            if (Time.unscaledDeltaTime > 0f && Time.unscaledDeltaTime < 1f)
            {
                // Moves 5% toward the latest frame time, so the mode follows a sustained change
                // rather than a single slow frame.
                s_frameSeconds = Mathf.Lerp(s_frameSeconds, Time.unscaledDeltaTime, 0.05f);
            }
            // Keeps a near-zero average from dividing by zero.
            float fps = 1f / Mathf.Max(s_frameSeconds, 0.001f);
            switch (s_mode)
            {
                case Mode.Quality:
                    // From Quality, a drop below 25 fps goes straight to Low without passing
                    // through Balanced.
                    s_mode = fps < 25f ? Mode.Low : fps < 45f ? Mode.Balanced : Mode.Quality;
                    break;
                case Mode.Balanced:
                    // Balanced leaves only below 25 or above 55. The gap up to 45 stops the mode
                    // flipping at one threshold.
                    s_mode = fps < 25f ? Mode.Low : fps > 55f ? Mode.Quality : Mode.Balanced;
                    break;
                default:
                    // Low is entered below 25 fps but left only above 35, so it does not bounce
                    // back at once.
                    s_mode = fps > 55f ? Mode.Quality : fps > 35f ? Mode.Balanced : Mode.Low;
                    break;
            }
        }
    }
}
