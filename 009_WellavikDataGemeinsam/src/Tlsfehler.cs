/*
 * Immutable value record pairing a string Text with an optional Ursache exception, which may be
 * null.
 */
using System;

namespace Wellavik.Data.Gemeinsam;

internal readonly record struct Tlsfehler(string Text, Exception? Ursache);
