namespace ZallaNix;

/// <summary>The two products the riser code serves: electrical and fire alarm.</summary>
public enum DMProduct
{
    Elec,
    Fire
}
