namespace GalriTix.Core;

public enum InputKind {MouseMove, MouseButton, Wheel, Key}

/// <summary>
/// One raw input event; the meaning of A and B depends on Kind.
/// </summary>
public struct InputEvent
{
    public double T;          // ms since sampling started
    public InputKind Kind;
    public int A;             // dx | button | dir | vk
    public int B;
    public bool Extended;     // key: 0xE0-prefixed scancode
}
