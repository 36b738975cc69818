/*
 * Shows a single capability of a registered structure, with its editable name above that
 * capability's own controls. Build finds the structure again by token and fallback id on every
 * build and checks that it still has the capability bit. It then hands the remaining rows to
 * StructureDetailScreen.BuildAspect.
 */
using System;
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// One capability of one structure on its own screen, with the name above it.
    /// </summary>
    internal sealed class StructureAspectScreen : ScreenView
    {
        internal StructureAspectScreen(string token, ZDOID fallback, StructureCapability capability)
        {
            _token = token ?? string.Empty;
            _fallback = fallback;
            _capability = capability;
        }

        private readonly string _token;
        private readonly ZDOID _fallback;
        private readonly StructureCapability _capability;

        internal override string Title
        {
            // The title depends only on the capability, so it stays the same even when the
            // structure is gone.
            get { return StructureCapabilities.Describe(_capability); }
        }

        internal override bool StillValid(ColonyScreen host)
        {
            return host.Colony != null;
        }

        internal override void Build(ColonyScreen host, Column column)
        {
            Colony colony = host.Colony;
            StructureRecord record = StructureDetailScreen.Find(colony, _token, _fallback);
            // The capability is a flag tested against the record's bitmask, and a structure that
            // lost it gets a different message from one that is no longer registered.
            if (record == null || (record.Capabilities & _capability) == 0)
            {
                Row gone;
                if (column.TryRow(out gone))
                    Widgets.Label(gone, record == null ? "This structure is no longer registered." : "This structure is no longer understood to be that.", Color.gray);
                return;
            }

            Row name;
            if (column.TryRow(out name))
                Widgets.Text(name, "On", record.Name, value =>
                {
                    // Null input counts as empty and surrounding whitespace is dropped; a blank
                    // name is refused with a message and no rename.
                    string trimmed = (value ?? string.Empty).Trim();
                    if (trimmed.Length == 0)
                    {
                        Report.Say("A structure needs a name.");
                        host.Refresh();
                        return;
                    }
                    ColonyOperations.RenameStructure(colony, record.Id, trimmed);
                    Report.Say("Renamed to " + trimmed + ".");
                    host.Refresh();
                });

            StructureDetailScreen.BuildAspect(host, column, colony, record, _capability);
        }
    }
}
