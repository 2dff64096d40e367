/*
 * Contract for a command: five descriptive strings and an Execute method taking an optional map.
 */
using Inventor;

namespace GalnoNia.Commands;

public interface IInventorCommand
{
    string DisplayName { get; }

    string InternalName { get; }

    string Description { get; }

    string Tooltip { get; }

    string IconResourceName { get; }

    void Execute(NameValueMap? context);
}
