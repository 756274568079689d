/*
 * Keeps an ordered list of help step texts with a cursor index marking the current step. Adding,
 * deleting and stepping forward or back move that cursor, and CurStepStr reads or replaces the
 * text at it. Save writes the whole object as XML to helpsteps.xml in the configured help steps
 * folder.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml.Serialization;

namespace ZalleRia
{
    [Serializable]
    public class HelpStepArch
    {
        private StringCollection _StepStrs;
        private int _curStepIndx;

        public HelpStepArch()
        {
            CurStepIndx = 0;
            _StepStrs = new StringCollection();
        }

        public StringCollection StepStrs
        {
            get { return _StepStrs; }
            set { _StepStrs = value; }
        }

        public int CurStepIndx
        {
            get { return _curStepIndx; }
            set { _curStepIndx = value; }
        }

        public String CurStepStr
        {
            get
            {
                // An empty list reads as an empty string rather than indexing into it.
                if (StepStrs.Count > 0)
                {
                    return _StepStrs[CurStepIndx];
                }
                return "";
            }

            set
            {
                if (_StepStrs.Count > 0)
                {
                    _StepStrs[CurStepIndx] = value;
                }
            }
        }

        public void DeleteCurStep()
        {
            if (StepStrs.Count > 0)
            {
                StepStrs.RemoveAt(CurStepIndx);
                // Deleting moves the cursor back one step; deleting index 0 clamps to 0, the step
                // that took its place.
                CurStepIndx--;
                if (CurStepIndx < 0)
                    CurStepIndx = 0;
            }
        }

        public void AddStep()
        {
            // New steps get placeholder text and become current.
            StepStrs.Add("Enter Step text Here");
            CurStepIndx = StepStrs.Count - 1;
        }

        public int NextStep()
        {
            int nextStepIndx = CurStepIndx + 1;

            CurStepIndx = nextStepIndx;

            // Clamps at the last step: with 3 steps at index 2, next gives 3, reset to 2.
            if (nextStepIndx == StepStrs.Count)
            {
                CurStepIndx = StepStrs.Count - 1;
            }

            return CurStepIndx;
        }

        public int PrevStep()
        {

            if (CurStepIndx != 0)
            {
                CurStepIndx--;
            }

            return CurStepIndx;
        }

        public void Save()
        {
            String helpStepsFile = Properties.Settings.Default.HelpStepsPath + "\\helpsteps.xml";
            // Deletes any existing file so the new XML fully replaces it.
            File.Delete(helpStepsFile);

            XmlSerializer serializer = new XmlSerializer(typeof(HelpStepArch));
            TextWriter txtWriter = new StreamWriter(helpStepsFile);
            serializer.Serialize(txtWriter, this);
            txtWriter.Close();
        }


    }
}
