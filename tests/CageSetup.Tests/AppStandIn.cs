namespace CageSetup.WinUI;

// Test stand-in for the window's App class, which Diagnostics names to find the program's version.
public class App { }
