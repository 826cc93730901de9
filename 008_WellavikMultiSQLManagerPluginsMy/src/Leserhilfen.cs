using System;
using System.Data.Common;
using System.Globalization;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// <para>
/// Gemeinsame Lesehilfen für geöffnete Datenleser.
/// </para>
/// </summary>
internal static class Leserhilfen
{
   /// <summary>
   /// <para>
   /// Gelesene Zelle als Text, leerer Text gilt als NULL.
   /// </para>
   /// </summary>
   internal static string? Text(DbDataReader leser, int spalte, int spalten, int max)
   {
      string? wert = Roh(leser, spalte, spalten, max);

      // Callers cannot tell an empty cell from NULL.
      return wert is { Length: > 0 } ? wert : null;
   }

   /// <summary>
   /// <para>
   /// Gelesene Zelle als Text; ist sie länger als max, gilt sie als NULL.
   /// </para>
   /// </summary>
   internal static string? Roh(DbDataReader leser, int spalte, int spalten, int max)
   {
      if(spalte >= spalten || leser.IsDBNull(spalte))
      {
         return null;
      }

      try
      {
         object wert = leser.GetValue(spalte);

         if(wert is byte[] anteil)
         {
            // Höchstens vier Bytes je Zeichen, sonst wird gar nicht erst dekodiert.

            if(anteil.Length > 4 * max)
            {
               // With max 16, a value over 64 bytes is rejected without being decoded. Overlong
               // values become null rather than being cut.
               return null;
            }

            string gelesen = Encoding.UTF8.GetString(anteil);

            return gelesen.Length <= max ? gelesen : null;
         }

         return Convert.ToString(wert, CultureInfo.InvariantCulture) is string head && head.Length <= max
                   ? head
                   : null;
      }
      catch(Exception ausnahme) when(ausnahme is InvalidCastException or FormatException or DecoderFallbackException)
      {
         // Conversion failures count as NULL instead of reaching the caller.
         return null;
      }
   }

   /// <summary>
   /// <para>
   /// Gelesene Zelle als ganze Zahl bis 64 Bit; was sich nicht umwandeln lässt, gilt als NULL.
   /// </para>
   /// </summary>
   internal static long? Zahl(DbDataReader leser, int spalte, int spalten)
   {
      if(spalte >= spalten || leser.IsDBNull(spalte))
      {
         return null;
      }

      try
      {
         return Convert.ToInt64(leser.GetValue(spalte), CultureInfo.InvariantCulture);
      }
      catch(Exception ausnahme) when(ausnahme is InvalidCastException or FormatException or OverflowException)
      {
         return null;
      }
   }
}
