/*
 * Stamps each credential field when it gains a multi-character insertion or an external change,
 * and reports autofill when the other value is non-empty and either the change is external or the
 * other field was stamped within Window; a hit clears all stamps.
 */
namespace Galvanor.Models;

/// <summary>Detects credential autofill by its inserted burst, never by its source.</summary>
public sealed class CredentialAutoFill
{
    public enum Field { Email, Password }
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(1);
    private readonly Dictionary<Field, DateTime> filled = new();

    public bool Record(Field field, string old, string value, bool external, string other, DateTime? now = null)
    {
        var at = now ?? DateTime.UtcNow;
        // Typing one character or deleting drops the field's stamp; for example "ab" to "abcd"
        // inserts 2 and is stamped.
        if (value.Length == 0 || (!external && Inserted(old, value) <= 1)) { filled.Remove(field); return false; }
        filled[field] = at;
        if (other.Length == 0) return false;
        var peer = field == Field.Email ? Field.Password : Field.Email;
        var quick = filled.TryGetValue(peer, out var last) && at - last <= Window;
        if (!external && !quick) return false;
        filled.Clear();
        return true;
    }
    public void Clear() => filled.Clear();

    /// <summary>Inserted length after removing the prefix both values agree on.</summary>
    public static int Inserted(string old, string value)
    {
        int start = 0;
        while (start < old.Length && start < value.Length && old[start] == value[start]) start++;
        int end = 0;
        // The suffix scan stops before the matched prefix, so the result is never negative.
        while (end < old.Length - start && end < value.Length - start
            && old[old.Length - 1 - end] == value[value.Length - 1 - end]) end++;
        return value.Length - start - end;
    }
}
