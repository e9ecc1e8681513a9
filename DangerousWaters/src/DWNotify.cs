using UnityEngine;

namespace DangerousWaters
{
    // One notification at a time. A held message keeps the strip for its time,
    // and only a held message of at least its rank may replace it meanwhile.
    internal static class DWNotify
    {
        /// <summary>
        /// Wrap at this many characters a line, at spaces.
        /// </summary>
        public const int MaxLineLength = 30;
        /// The message in any case.
        public const int RankNormal = 1;
        /// A message that outranks a normal one while held.
        public const int RankYield = 2;
        /// <summary>
        /// _heldUntil starts at 0, so nothing is held until the first held message.
        /// </summary>
        private static float _heldUntil;
        private static string _heldText;
        private static int _heldRank;

        /// <summary>
        /// Put a message's lines within the width a line fits - space-delimited, on the
        /// lines it already has, and a single word longer than a line is put as it is.
        /// </summary>
        public static string Fit(string message)
        {
            // Null or empty messages are returned unchanged.
            if (string.IsNullOrEmpty(message)) return message;
            var sb = new System.Text.StringBuilder();
            // Existing line breaks are kept; each line is wrapped on its own.
            string[] lines = message.Split('\n');
            for (int L = 0; L < lines.Length; L++)
            {
                if (L > 0) sb.Append('\n');
                int length = 0;
                string[] words = lines[L].Split(' ');
                for (int W = 0; W < words.Length; W++)
                {
                    string word = words[W];
                    // Empty pieces are skipped, so runs of spaces collapse and leading or trailing
                    // spaces drop.
                    if (word.Length == 0) continue;
                    // A line of exactly 30 characters fits; the next word starts a new line. A
                    // single word over 30 is still appended whole.
                    if (length > 0 && length + 1 + word.Length > MaxLineLength)
                    {
                        sb.Append('\n');
                        length = 0;
                    }
                    else if (length > 0)
                    {
                        sb.Append(' ');
                        length++;
                    }
                    sb.Append(word);
                    length += word.Length;
                }
            }
            return sb.ToString();
        }

        public static void Show(string message, float seconds)
        {
            Show(message, seconds, false, RankNormal);
        }

        public static void Show(string message, float seconds, bool hold)
        {
            Show(message, seconds, hold, RankNormal);
        }

        /// <summary>
        /// Show a notification. <paramref name="hold"/>: this message keeps the strip
        /// for <paramref name="seconds"/>, and other notifications are written to the log but
        /// refused until it ends - unless they are held too and of at least its rank.
        /// </summary>
        public static void Show(string message, float seconds, bool hold, int rank)
        {
            // Fit at the one door every message goes through.
            message = Fit(message);
            // Single-line form used for log entries.
            string flat = message.Replace("\n", " / ");
            // While a hold lasts, a message is refused unless it is held and its rank is at least
            // the current one. An equal rank replaces it. Refused messages reach only the log.
            if (Time.time < _heldUntil && (!hold || rank < _heldRank))
            {
                DWLog.Info("[notify held back by '" + _heldText + "'] " + flat);
                return;
            }
            if (hold)
            {
                // A replacing held message restarts the hold from now for its own duration.
                _heldUntil = Time.time + seconds;
                _heldText = flat;
                _heldRank = rank;
                DWLog.Info("[notify HELD " + seconds.ToString("0") + " s, rank " + rank.ToString() + "] " + flat);
            }
            // If there is no UI instance or the call throws, the message goes to the log. A hold
            // set above stays in force either way.
            try
            {
                if (NotificationUi.instance != null)
                {
                    NotificationUi.instance.ShowNotification(message, seconds);
                    return;
                }
            }
            catch (System.Exception e)
            {
                DWLog.Warn("Notification failed: " + e.Message);
            }
            DWLog.Info("[notify] " + message);
        }
    }
}
