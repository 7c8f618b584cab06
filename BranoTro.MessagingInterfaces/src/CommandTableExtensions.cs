using System.Collections.Generic;

namespace BranoTro.MessagingInterfaces
{
    /// <summary>
    /// Lets the handler tables, which are keyed by the integer command id, take a CommandType key
    /// as their callers write it: command_dictionary.Add(CommandType.TEC_OPEN, OnTecOpen).
    /// </summary>
    public static class CommandTableExtensions
    {
        public static void Add<T>(this Dictionary<int, T> table, CommandType cmdid, T handler)
        {
            table.Add((int)cmdid, handler);
        }
    }
}
