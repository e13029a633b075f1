namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>Keyboard-navigation directions for grid cell movement.</summary>
public enum GridNavDirection { Forward, Backward, Up, Down }
