/*
 * Declares an internal enum of five events with implicit values zero to four.
 */
using System.Buffers.Binary;
using System.Threading.Channels;

namespace Wellavik.Data.PostgreSql.Protokoll
{
    internal enum PgEreignis
    {
        Menge,
        Zeile,
        Fertig,
        OhneMenge,
        Bereit
    }
}
