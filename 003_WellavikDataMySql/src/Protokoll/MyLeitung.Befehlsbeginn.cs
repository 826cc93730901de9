using System.Buffers;

namespace Wellavik.Data.MySql.Protokoll;

internal sealed partial class MyLeitung
{
    /// <summary>Einen neuen Befehl beginnen: Folgenummer auf null, zusammengesetzten Inhalt freigeben.</summary>
    public void BeginneBefehl()
    {
        // Each command starts at sequence number 0, so its reply is expected from 1 on.
        _folge = 0;
        // An Inhalt that points into _zusammen is no longer valid after this.
        GibZusammenFrei();
    }

    private void GibZusammenFrei()
    {
        var zusammen = _zusammen;

        if (zusammen is not null)
        {
            _zusammen = null;
            _ausZusammen = false;
            ArrayPool<byte>.Shared.Return(zusammen, clearArray: true);
        }
    }

    /// <summary>Prüfen, dass keine ungelesenen Bytes einer früheren Antwort im Puffer liegen.</summary>
    public void PruefeFrei()
    {
        // Leftover bytes would be taken as the reply to the new command.
        if (_ende != _anfang)
        {
            throw MyFehler.Unlesbar(
                $"{_ende - _anfang} ungelesene Bytes einer früheren Antwort vor einem neuen Befehl");
        }
    }

    /// <summary>Befehle merken, die mit der nächsten Sendung hinausgehen, samt Zahl ihrer Antworten.</summary>
    public void MerkeVorab(ReadOnlySpan<byte> befehle, int anzahl, IMyVorabpruefung? pruefung)
    {
        // The span is copied because it only needs to live for this call. A second call before
        // SendeAsync replaces the earlier commands.
        _vorab = befehle.ToArray();
        _vorabAntworten = anzahl;
        _vorabPruefung = pruefung;
    }
}
