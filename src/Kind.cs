/*
 * Declares the quantity kinds a mapped value can have: measured, yes/no or text.
 */
namespace IxtaTix;

public enum Kind { Area, Length, Volume, Angle, YesNo, Text }
