/*
 * Declares the four icon kinds a dialog can display.
 */
namespace BravaRio.Dialogs;

public enum DialogIcon { Info, Warning, Error, Question }
