/*
 * Names each state the launcher's progress reports, which the window's drawing code reads.
 */
namespace Dalsatec.Launcher;

public enum Phase { Idle, Manifest, Checking, Downloading, Ready, Error, Offline, Launching }
