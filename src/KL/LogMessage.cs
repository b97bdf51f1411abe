/*
 * Holds error text plus a nested list of string rows.
 */
using System.Collections.Generic;

namespace KL
{
    public struct LogMessage
    {
        public string error;
        public List<List<string>> mes;
    }
}
