using System;
using System.Text.RegularExpressions;


namespace templates
{
    /// <summary>
    /// Builds compact "method file:line" traces from exception stack traces.
    /// </summary>
    public static class XException
    {

        /// <summary>
        /// Возвращает путь к файлу и номер строки которые вызвали исключение
        /// </summary>
        /// <param name="exception"></param>
        /// <remarks>Чтобы линия была у вызывающего. Npgsql (Postgres driver) - бросает исключения в отдельном потоке</remarks>
        /// <returns></returns>
        public static string Trace(this System.Exception exception)
        {
            var strace = exception.StackTrace;

            // Особенность System.AggregateException - бросать исключения в отдельный поток и затырать stackTrace
            if (string.IsNullOrEmpty(strace))
            {
                if (exception is AggregateException agg && agg.InnerExceptions != null)
                {
                    strace = "";
                    foreach (var ex in agg.InnerExceptions)
                    {
                        strace += ex.StackTrace + " // ";
                    }
                }
            }

            // Only frames with file and line info match the pattern, so traces built without
            // symbols yield an empty string.
            string result = string.Join(" // ", parseTrace(strace)); //Join - быстрая конкантенация переменного кол-ва параметров

            if (exception.InnerException != null)
            {
                // Recurses through the inner exception chain, adding each message and trace after
                // " /// ".
                result += " /// " + exception.InnerException.MessageTrace();
            }

            return result;
        }

        /// <summary>
        /// Возвращает путь к файлу и номер строки которые вызвали исключение
        /// </summary>
        /// <param name="exception"></param>
        /// <remarks>Чтобы линия была у вызывающего. Npgsql (Postgres driver) - бросает исключения в отдельном потоке</remarks>
        /// <returns></returns>
        public static string MessageTrace(this System.Exception exception)
        {
            return exception.Message + " /// " + exception.Trace();
        }

        public static string LastTrace(this System.Exception exception)
        {
            return string.Join(" // ", parseTrace(exception.StackTrace, 1)); //Join - быстрая конкантенация переменного кол-ва параметров
        }

        public static string MessageLastTrace(this System.Exception exception)
        {
            return exception.Message + " /// " + exception.LastTrace();
        }



        private static string[] parseTrace(string trace, int lines = 0)
        {
            if (trace == null)
            {
                return new string[0];
            }

            MatchCollection mc = traceline.Matches(trace);

            if (mc.Count == 0)
            {
                return new string[0];
            }

            // A lines value of 0 means all frames; otherwise at most that many from the top.
            int maxResult = (lines == 0 ? mc.Count : Math.Min(mc.Count, lines));

            string[] results = new string[maxResult];

            for (int i = 0; i < maxResult; i++)
            {
                results[i] = mc[i].Groups[1].Value + " " + mc[i].Groups[2].Value;
            }
            return results;
        }


        /// <summary>
        /// Takes the file name after the last backslash or forward slash, so Windows and Unix
        /// paths both match.
        /// </summary>
        static Regex traceline = new Regex(@"at (.+?) in .+[\\/](.+?:line \d+)");
    }
}
