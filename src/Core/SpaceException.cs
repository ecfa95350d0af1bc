/*
 * Declares a sealed exception type whose only data is the message it passes to Exception.
 */
namespace Spindle.Core;

public sealed class SpaceException(string message) : Exception(message);
