using System;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// <para>
/// Verbirgt Kennwörter in Anweisungen wie CREATE USER, ALTER USER, SET PASSWORD oder CHANGE REPLICATION SOURCE, bevor sie angezeigt werden.
/// </para>
/// </summary>
internal static class Kennwortregel
{
   /// <summary>
   /// <para>
   /// Der Ersatz für ein verborgenes Kennwort.
   /// </para>
   /// </summary>
   internal const string Schwarz = "********";

   /// <summary>
   /// <para>
   /// Schneidet den Text ab dem ersten IDENTIFIED oder PASSWORD ab und hängt den Ersatz an.
   /// </para>
   /// </summary>
   /// <param name="text">
   /// <para>
   /// Eine Anweisung oder eine Meldung des Servers.
   /// </para>
   /// </param>
   internal static string Anzeige(string text)
   {
      ArgumentNullException.ThrowIfNull(text);

      // Everything from the first IDENTIFIED or PASSWORD on is dropped, even inside a name or
      // literal. For example, ALTER USER u IDENTIFIED BY 'x' becomes ALTER USER u ********.
      int identifiziert = text.IndexOf("IDENTIFIED", StringComparison.OrdinalIgnoreCase);
      int kennwort = text.IndexOf("PASSWORD", StringComparison.OrdinalIgnoreCase);

      // Takes the earlier position; -1 means that keyword is absent.
      identifiziert = identifiziert < 0 ? kennwort
                      : kennwort < 0 ? identifiziert
                      : Math.Min(identifiziert, kennwort);

      return identifiziert < 0
                ? (text)
                : string.Concat(text.AsSpan(0, identifiziert), Schwarz.AsSpan());
   }

   /// <summary>
   /// <para>
   /// Ersetzt die Zeichenkettenliterale, die einem Kennwort-Schlüsselwort folgen, durch den Ersatz.
   /// </para>
   /// </summary>
   /// <returns>
   /// <para>
   /// Der geschwärzte Text. Hängt das Ergebnis davon ab, ob Backslashes als Escape gelten, oder enthält der Text bedingte Kommentare, wird ab dem ersten IDENTIFIED oder PASSWORD abgeschnitten.
   /// </para>
   /// </returns>
   internal static string Schwaerze(string text)
   {
      ArgumentNullException.ThrowIfNull(text);

      // The first pass treats backslash as an escape inside literals. A second pass without that
      // rule runs only if the text holds a backslash. If the two results differ, where a literal
      // ends depends on the server, so the text is truncated instead.
      string kopie = Lauf(text, true, out bool bedingt);
      bool bezeichnend = true;

      if(text.Contains('\\', StringComparison.Ordinal))
      {
         bezeichnend = string.Equals(kopie, Lauf(text, false, out bool gegenbedingt), StringComparison.Ordinal);

         bedingt = bedingt || gegenbedingt;
      }

      // Conditional comments are copied verbatim, so literals inside them would stay unmasked;
      // such text is truncated as well.
      if(bezeichnend && !bedingt)
      {
         return kopie;
      }

      int anfang = text.IndexOf("IDENTIFIED", StringComparison.OrdinalIgnoreCase);
      int kennwort = text.IndexOf("PASSWORD", StringComparison.OrdinalIgnoreCase);

      anfang = anfang < 0 ? kennwort
               : kennwort < 0 ? anfang
               : Math.Min(anfang, kennwort);

      // If neither keyword is present, the first pass result is returned.
      return anfang < 0 ? kopie : string.Concat(text.AsSpan(0, anfang), Schwarz.AsSpan());
   }

   /// <summary>
   /// Replaces the content of each quoted literal that follows a password keyword and keeps its
   /// quotes. The state resets at each semicolon, so a keyword affects only its own statement.
   /// </summary>
   private static string Lauf(string text, bool rueckstrich, out bool bedingt)
   {
      bedingt = false;

      StringBuilder kopie = new(text.Length);

      bool kennwort = false;           // folgende Literale sind Kennwörter
      int woerter = 0;                 // Wörter in der laufenden Anweisung
      bool woerter_gesehen = false;    // die Anweisung beginnt mit SET
      bool ansprüche = false;          // SET PASSWORD gesehen, nach '=' folgt ein Kennwort

      int f = 0;
      while (f < text.Length)
      {
         char zeichen = text [ f ];

         if (zeichen == '"' || zeichen == '\'')
         {
            int ende = ZitatEnde(text, f, rueckstrich);

            if (kennwort)
            {
               kopie.Append(zeichen).Append(Schwarz);

               // An unterminated literal gets no closing quote, matching the input.
               if (ende <= text.Length && ende > f + 1 && text[ende - 1] == zeichen)
               {
                  kopie.Append(zeichen);
               }
            }
            else
            {
               kopie.Append(text, f, ende - f);
            }

            f = ende;

            continue;
         }

         // Backquoted names are copied unchanged and never change state, so a column named
         // `password` does not trigger masking. A doubled backquote stays inside the name.
         if (zeichen == '`')
         {
            int ende = f + 1;
            while (ende < text.Length && (text[ende] != '`' || (ende + 1 < text.Length && text[ende + 1] == '`')))
            {
               ende += (text[ende] == '`') ? 2 : 1;
            }

            ende = Math.Min(ende + 1, text.Length);

            kopie.Append(text, f, ende - f);

            f = ende;

            continue;
         }

         if (zeichen == '/' && f + 1 < text.Length && text[f + 1] == '*')
         {
            // Bedingte Kommentare (/*! ... */ und /*M! ... */) führt der Server aus.

            bedingt |= f + 2 < text.Length && (text[f + 2] == '!' || (text[f + 2] == 'M' && f + 3 < text.Length && text[f + 3] == '!'));

            int ende = text.IndexOf("*/", f + 2, StringComparison.Ordinal);

            ende = ende < 0 ? text.Length : ende + 2;

            kopie.Append(text, f, ende - f);

            f = ende;

            continue;
         }

         // A double dash starts a comment only when whitespace or a control character follows;
         // otherwise the dashes are copied as ordinary characters.
         if (zeichen == '#' || (zeichen == '-' && f + 2 < text.Length && text[f + 1] == '-' && (char.IsWhiteSpace(text[f + 2]) || char.IsControl(text[f + 2]))))
         {
            int ende = text.IndexOf('\n', f);
            ende = ende < 0 ? text.Length : ende;

            kopie.Append(text, f, ende - f);

            f = ende;

            continue;
         }

         if (char.IsAsciiLetter(zeichen) || zeichen == '$' || zeichen == '_')
         {
            int ende = f;

            while (ende < text.Length && (char.IsAsciiLetterOrDigit(text[ende]) || text[ende] == '$' || text[ende] == '_'))
            {
               ende++;
            }

            ReadOnlySpan<char> wort = text.AsSpan(f, ende - f);

            woerter++;

            if (woerter == 1)
            {
               woerter_gesehen = wort.Equals("SET".AsSpan(), StringComparison.OrdinalIgnoreCase);
            }

            if (wort.Equals("IDENTIFIED".AsSpan(), StringComparison.OrdinalIgnoreCase) || wort.Equals("SOURCE_PASSWORD".AsSpan(), StringComparison.OrdinalIgnoreCase) || wort.Equals("MASTER_PASSWORD".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
               kennwort = true;
            }
            else if (wort.Equals("PASSWORD".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
               // In SET PASSWORD the word names the target, so masking waits for the '='. Anywhere
               // else, PASSWORD masks the following literals directly.
               if (woerter == 2 && woerter_gesehen)
               {
                  ansprüche = true;
               }
               else
               {
                  kennwort = true;
               }
            }

            kopie.Append(wort);

            f = ende;

            continue;
         }

         if (zeichen == '=' && ansprüche)
         {
            kennwort = true;
         }

         if (zeichen == ';')
         {
            kennwort = false;
            ansprüche = false;
            woerter = 0;
            woerter_gesehen = false;
         }

         kopie.Append(zeichen);

         f++;
      }

      return kopie.ToString();
   }

   /// <summary>
   /// <para>
   /// Liefert die Stelle hinter dem Ende des bei anfang beginnenden Zeichenkettenliterals; verdoppelte Begrenzer und, wenn gewünscht, Backslash-Escapes werden übersprungen.
   /// </para>
   /// </summary>
   private static int ZitatEnde(string text, int anfang, bool rueckstrich)
   {
      char begrenzer = text[anfang];
      int f = anfang + 1;

      while (f < text.Length)
      {
         if (rueckstrich && text[f] == '\\')
         {
            // Skipping two may step past the end; the loop then exits and the text length is
            // returned.
            f += 2;

            continue;
         }

         if (text[f] == begrenzer)
         {
            // A doubled delimiter is a quote inside the literal, not its end.
            if (f + 1 < text.Length && text[f + 1] == begrenzer)
            {
               f += 2;

               continue;
            }

            return f + 1;
         }

         f++;
      }

      // An unterminated literal runs to the end of the text.
      return text.Length;
   }
}
