/*
 * Result of a close prompt: no choice, tray, or exit.
 */
using System.Windows;

namespace Obtetec.Views;

public enum CloseChoice { None, Tray, Exit }
