/*
 * Immutable progress report pairing a fraction and message with a timestamp.
 */
using System;

namespace Emds.Engines.Contracts;

public sealed record EngineProgress(double Fraction, string Message, DateTime TimestampUtc);
