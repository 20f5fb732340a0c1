#nullable enable

using System;
using System.Windows;

namespace CysaLix;

public partial class App : Application
{
    public App()
    {
        // A second start only signals the running instance, whose window then comes forward.
        if (!AppPresence.Claim())
            Environment.Exit(0);
    }
}
