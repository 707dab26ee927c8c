/*
 * Value records for a size and a rectangle, equal when every coordinate is.
 */
namespace NorbeLia.Net.Toolkit.Graphics;

public readonly record struct VhSize(double Width, double Height);

public readonly record struct VhRect(double X, double Y, double Width, double Height);
