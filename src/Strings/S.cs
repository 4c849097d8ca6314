// Hidden string table: the text of these members is not decoded here; each returns its own name.
public static class S
{
    /// <summary>
    /// Every member returns its own name through nameof, so renaming a member changes the text it
    /// yields. S sits in the global namespace, so callers need no using directive.
    /// </summary>
    public static string F58A => nameof(F58A);
    public static string F625 => nameof(F625);
    public static string F62B => nameof(F62B);
    public static string F62D => nameof(F62D);
    public static string F62E => nameof(F62E);
    public static string F630 => nameof(F630);
    public static string F631 => nameof(F631);
    public static string F632 => nameof(F632);
    public static string F633 => nameof(F633);
    public static string F633B => nameof(F633B);
    public static string F634 => nameof(F634);
    public static string F635 => nameof(F635);
    public static string F636 => nameof(F636);
    public static string F637 => nameof(F637);
    public static string F638 => nameof(F638);
    public static string F639 => nameof(F639);
    public static string F63A => nameof(F63A);
    public static string F63B => nameof(F63B);
    public static string F63C => nameof(F63C);
    public static string F63D => nameof(F63D);
    public static string F63E => nameof(F63E);
    public static string F63F => nameof(F63F);
    public static string F640 => nameof(F640);
    public static string F641 => nameof(F641);
    public static string F642 => nameof(F642);
    public static string F643 => nameof(F643);
    public static string F644 => nameof(F644);
    public static string F645 => nameof(F645);
    public static string F646 => nameof(F646);
    public static string F647 => nameof(F647);
    public static string F648 => nameof(F648);
    public static string F649 => nameof(F649);
    public static string F64A => nameof(F64A);
    public static string F64B => nameof(F64B);
    public static string F64C => nameof(F64C);
}
