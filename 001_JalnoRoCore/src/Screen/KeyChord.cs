/*
 * Pairs a list of modifier key codes with one main key code.
 */
namespace JalnoRo.Core.Screen;

public sealed record KeyChord(IReadOnlyList<ushort> Modifiers, ushort Key);
