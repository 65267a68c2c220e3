namespace ObnoTra.Views;

// Which half owns the most recent keypress.
public enum FKeySource { None, Window, Pane }
