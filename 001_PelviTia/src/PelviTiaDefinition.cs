/*
 * Plug-in definition the host creates: Init builds the three background plug-ins and the rule
 * action manager, and Close drops them again. The fixed Guids identify the plug-in, its item
 * kinds, its options entries and its background plug-ins. Options are read and saved under
 * PelviTiaServerSettings and PelviTiaPluginId, so changing either value loses sight of what is
 * already stored.
 */
using System;
using System.Collections.Generic;
using PelviTia.Background;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.RuleAction;

namespace PelviTia
{
    /// <summary>
    /// The plug-in definition the host loads: it creates the background plug-ins and the rule action manager.
    /// </summary>
    public class PelviTiaDefinition : PluginDefinition
    {
        public static readonly Guid PelviTiaPluginId = new Guid("878b9700-06d9-4b03-ba05-2157f120fb66");
        public static readonly Guid PelviTiaKind = new Guid("99669f01-f5e0-4ef7-a8f6-cb66e3d06f16");
        public static readonly Guid EvacuationItemKind = new Guid("0cd1715f-3834-4cee-8d5e-7cf25d7988c3");
        public static readonly Guid LockdownItemKind = new Guid("39a45497-9042-4760-84ac-4d2983dce300");
        public static readonly Guid UserSettingsGuid = new Guid("f3180a1e-55c2-4b1c-add2-6410ea385356");
        public static readonly Guid PelviTiaServerSettings = new Guid("26bf97c7-d3e3-4ff9-b5b8-bcf3b302dba2");
        public static readonly Guid WelnorenSaltoItemUpdaterPlugin = new Guid("795e2857-6c26-423d-b182-0189f1824a5f");
        public static readonly Guid WelnorenSaltoStateUpdaterPlugin = new Guid("18d1f862-fbc8-4101-bf18-4805d2e91d11");
        public static readonly Guid IxrivoSaltoQueryResponderPlugin = new Guid("583c5fcb-1900-4aa4-b38b-99e1fc153c00");

        /// <summary>
        /// The product named in the licence request code.
        /// </summary>
        public const string LicenceRequestType = "PelviTia";

        /// <summary>
        /// BackgroundPlugins returns this same list instance, so the host sees what Init adds and
        /// what Close clears.
        /// </summary>
        private readonly List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
        private ActionManager _actionManager;

        public override Guid Id => PelviTiaPluginId;

        public override string Name => "PelviTia";

        /// <summary>
        /// Init only appends to the list, so calling it twice without Close in between leaves six
        /// plug-ins.
        /// </summary>
        public override void Init()
        {
            _backgroundPlugins.Add(new IxrivoSaltoItemUpdater());
            _backgroundPlugins.Add(new IxrivoSaltoStateUpdater());
            _backgroundPlugins.Add(new QueryResponder());
            _actionManager = new PelviTiaActionManager();
        }

        public override void Close()
        {
            // Close only empties the list and does not close the plug-ins; the host closes each
            // plug-in first and then calls this, as the example host does.
            _backgroundPlugins.Clear();
            _actionManager = null;
        }

        public override List<BackgroundPlugin> BackgroundPlugins => _backgroundPlugins;

        public override ActionManager ActionManager => _actionManager;
    }
}
