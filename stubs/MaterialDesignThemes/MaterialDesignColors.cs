// Stands for MaterialDesignColors, the palette package of MaterialDesignThemes (a plain stand-in): the colour names BundledTheme takes.
namespace MaterialDesignColors
{
    public enum PrimaryColor
    {
        Indigo
    }

    public enum SecondaryColor
    {
        Teal
    }
}
