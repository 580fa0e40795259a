// Replacement for the data tool mod behind the plug-in's xiaoye97.LDBTool calls, written from those calls alone:
// the two data actions, the protos kept for the data load, and the data-load routine that the game's loading calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace xiaoye97
{
    public static class LDBTool
    {
        private static readonly List<Proto> PreAddedProtos = new List<Proto>();

        public static Action PreAddDataAction;
        public static Action PostAddDataAction;

        public static void PreAddProto(Proto proto)
        {
            PreAddedProtos.Add(proto);
        }

        /// <summary>Runs the pre-add actions, adds the kept techs to LDB.techs, then runs the post-add actions.</summary>
        public static void LoadData()
        {
            PreAddDataAction?.Invoke();
            LDB.techs.dataArray = LDB.techs.dataArray.Concat(PreAddedProtos.OfType<TechProto>()).ToArray();
            PreAddedProtos.Clear();
            PostAddDataAction?.Invoke();
        }
    }
}
