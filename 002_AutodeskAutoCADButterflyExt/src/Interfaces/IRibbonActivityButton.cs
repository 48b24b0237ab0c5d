using System;
using System.Windows.Input;
using Autodesk.Windows;
using System.Windows.Controls;

namespace Autodesk.AutoCAD.ButterflyExt.Interfaces
{
    public interface IRibbonButtonActivity : IRibbonActivity
    {

        event EventHandler Clicked;

        /// <summary>
        /// Id of the activity
        /// </summary>
        String Id
        {
            get;
        }

        /// <summary>
        /// Name of the activity
        /// </summary>
        String Name
        {
            get;
        }

        /// <summary>
        /// Size of the activity
        /// This will be used to call respective render methods.
        /// Can be 
        /// 1- Large (including label)
        /// 2- Regular (not including label)
        /// 3- Compact (used for stack items)
        /// </summary>
        RibbonItemSize Size
        {
            get;
        }


        /// <summary>
        /// CommandHandler
        /// If button is of type text, it is clickable
        /// </summary>
        ICommand CommandHandler
        {
            get;
        }

        /// <summary>
        /// If button is of type image or image with text
        /// Image
        /// </summary>
        String Image
        {
            get;
        }

        /// <summary>
        /// Orientation of the image
        /// Right or Left
        /// </summary>
        Orientation Orientation
        {
            get;
        }

        Boolean Toggled
        {
            get;
        }

        int Height
        {
            get;
        }

        int Width
        {
            get;
        }

        /// <summary>
        /// SHOULD ONLY BE CALLED FROM THE BUTTON!
        /// </summary>
        void Execute();

        void Refresh();


    }

    public interface IRibbonActivityButton
    {
        void Refresh();
    }
}
