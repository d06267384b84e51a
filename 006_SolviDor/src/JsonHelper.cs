/*
 * Shared System.Text.Json reader options that skip comments and accept trailing commas, plus a
 * helper that strips carriage returns and line feeds before parsing.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace SolviDor
{
    public static class JsonHelper
    {
        public static readonly JsonReaderOptions readerOptions = new JsonReaderOptions() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        public static string CleanForJsonParser(string input)
        {
            return input.Replace("\r", "").Replace("\n", "");
        }
    }
}
