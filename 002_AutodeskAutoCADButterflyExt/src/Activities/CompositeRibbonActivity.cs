/*
 * Named group of button activities under one caption. The list starts empty and callers fill it
 * through the mutable Activities property.
 */
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public class CompositeRibbonActivity : IRibbonActivity
    {
        string caption;
        IList<IRibbonButtonActivity> activities;

        public CompositeRibbonActivity(string caption)
        {
            this.caption = caption;
            activities = new List<IRibbonButtonActivity>();
        }

        public IList<IRibbonButtonActivity> Activities
        {
            get
            {
                return activities;
            }
        }
        public string Caption
        {
            get
            {
                return caption;
            }
        }
    }
}
