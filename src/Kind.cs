namespace Wind
{
    /// <summary>
    /// Button flavours: Primary, Plain, Danger.
    /// </summary>
    internal enum Kind { Primary, Plain, Danger }
}
