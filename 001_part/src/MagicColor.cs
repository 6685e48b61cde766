/*
 * Bit flags for five colors; All combines every bit into 31, and None is 0.
 */
using System;
using UnityEngine;

[Flags]
public enum MagicColor
{
    None = 0,
    White = 1 << 0,
    Blue = 1 << 1,
    Black = 1 << 2,
    Red = 1 << 3,
    Green = 1 << 4,
    All = White | Blue | Black | Red | Green
}
