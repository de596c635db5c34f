namespace CyriBex.Inventory
{
    /// <summary>
    /// What to do with the answer to a stack-all ask into a chest.
    /// </summary>
    public enum StackAnswer
    {
        Game,
        Stack,
        Defer,
        Nothing
    }
}
