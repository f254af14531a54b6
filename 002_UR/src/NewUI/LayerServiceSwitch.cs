namespace NewUI
{
    /// <summary>
    /// Turns the shared layer service on or off. While on, views mount their sheets as layers of
    /// LayerServiceHost; while off, LayerServiceHost hands out no service and each view keeps its own
    /// panel (UITK.JoinOpenSheetPanel).
    /// </summary>
    public static class LayerServiceSwitch
    {
        public static bool Enabled { get; set; } = true;
    }
}
