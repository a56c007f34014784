namespace VELSATO.Imaging
{
    /// <summary>
    /// Dither-Verfahren für Bitmaps, die auf die (schwarz/weiß) Karte gedruckt werden
    /// </summary>
    public enum Ditheringalgorithm
    {
        /// <summary>kein Dithering, das Bild wird unverändert übernommen</summary>
        Dither_None = 0,
        /// <summary>Fehlerdiffusion (Floyd-Steinberg) auf der Helligkeit, Ergebnis nur schwarz/weiß</summary>
        AminCondDith
    }
}
