namespace Galvanor.Models;

public readonly record struct FluentIconGlyph(string Name, int Codepoint, FluentIconStyle Style)
{
    /// <summary>
    /// Throws for surrogate or out-of-range values. Code points above U+FFFF give two chars.
    /// </summary>
    public string Text => char.ConvertFromUtf32(Codepoint);
}
