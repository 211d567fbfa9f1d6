/*
 * Enumerates client window kinds, with None as the zero default.
 */
namespace Client.UserModels;

public enum WindowType { None, AdventureJournal, InputWindow, EncounterDetails }
