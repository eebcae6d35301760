namespace OnvifViewer.Services;

/// <summary>
/// Plain status values with no behavior of their own; None is the default.
/// </summary>
public enum RecordState { None, Starting, Recording, Error }
