/*
 * Immutable value record bundling pool settings; LeerlaufMs defaults to 0 when a caller omits it.
 */
namespace Wellavik.Data.Gemeinsam;

internal readonly record struct Poolregeln(int Min, int Max, long LebensdauerMs, int AnmeldefristSekunden, bool HintergrundAnmeldung, long LeerlaufMs = 0);
