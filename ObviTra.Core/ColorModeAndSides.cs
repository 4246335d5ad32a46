/*
 * Color and duplex choices for print options, each with a PrinterDefault member.
 */
namespace ObviTra.Core;

public enum ColorMode { PrinterDefault, Color, BlackAndWhite }
public enum Sides { PrinterDefault, OneSided, TwoSidedLongEdge, TwoSidedShortEdge }
