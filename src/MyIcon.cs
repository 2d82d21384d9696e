using System.IO;

public partial class MyIcon
{
    // The window icon, embedded in the program. Its art is a blank 16x16 placeholder.
    public static Stream getIconStream()
    {
        return typeof(MyIcon).Assembly.GetManifestResourceStream("MyIcon.ico");
    }
}
