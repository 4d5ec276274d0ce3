/*
 * Adds EnsureArgs, which returns the given key event args or, when they are null, a new instance
 * routed as KeyDown.
 */
using Avalonia.Input;

namespace GardeVo.QuareVik.App.Extensions;

public static class KeyEventArgsExtensions
{
    extension(KeyEventArgs? args)
    {
        public KeyEventArgs EnsureArgs() => args ?? new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent
        };
    }
}
