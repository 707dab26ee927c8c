/*
 * A value to change in an update. A null Patch leaves the field as it is; a Patch whose Value is
 * null clears it.
 */
namespace NorbeLia.Net.Toolkit.Utils;

public record Patch<T>(T Value);
