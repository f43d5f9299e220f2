/*
 * Loads every tweak object from a path through CTWK on construction and writes them back to the
 * current path on Save. SetPath only changes where later saves go and does not reload anything.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Retro.Managers;
using Retro.Files;

namespace Retro.Structures
{
    public class CTweaks
    {
        private string TweakPath;
        public List<CScriptObject> Tweaks;

        public CTweaks(string Path)
        {
            this.TweakPath = Path;
            this.Tweaks = CTWK.ReadAllTweaks(Path);
        }

        public void SetPath(string Path)
        {
            this.TweakPath = Path;
        }

        public void Save()
        {
            CTWK.WriteTweaks(this.Tweaks, this.TweakPath);
        }

        /// <summary>
        /// Matches Name exactly and case-sensitively, and throws a plain Exception when no tweak
        /// matches.
        /// </summary>
        public CScriptObject GetTweakByName(string Name)
        {
            foreach (CScriptObject Tweak in this.Tweaks)
                if (Tweak.Name.Equals(Name))
                    return Tweak;

            throw new Exception();
        }
    }
}
