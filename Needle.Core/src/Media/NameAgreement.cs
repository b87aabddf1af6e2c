namespace Needle.Media;

/// <summary> How many of one guess's three names a record agrees with. </summary>
public readonly record struct NameAgreement(int Title, int Artist, int Album) {

    /// <summary> Whether anything answers to the name the guess was asked for by at all. </summary>
    public bool Nominated => Title > 0 || Album > 0 && Artist > 0;

    /// <summary> An agreement with the guess as strong as any a source's own record gives. </summary>
    public bool Strong => Artist > 0 && (Title >= 2 || Album > 0);
}
