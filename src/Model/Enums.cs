namespace Measura.Windows.Model;

public enum Tool { Pan, Calibrate, Area, Linear, Count, Highlight, Text }

public enum MeasurementKind { Area, Linear }

public enum LineStyle { Solid, Dashed, Dotted }

// PresetsDialog cycles the symbol with % 5: keep exactly five values.
public enum CountSymbol { Dot, Square, Triangle, Diamond, Cross }

public enum PresetKind { Area, Linear, Count, Highlight }

public enum CalibrationScope { DocumentDefault, ThisPageOnly }
