/*
 * Common base for every ribbon button activity. The constructor creates a WPF ICommand whose
 * Execute raises ButtonClicked. The base handler runs the subclass's Execute and then raises
 * Clicked for outside listeners. Refresh looks the button up on the ribbon by Id and lets
 * subclasses restyle it through DoRefresh. Size, orientation, dialog size and toggle state have
 * defaults that subclasses override.
 */
using Autodesk.AutoCAD.ButterflyExt.Interfaces;
using Autodesk.Windows;
using System;
using System.Windows.Controls;

namespace Autodesk.AutoCAD.ButterflyExt.Activities
{
    public abstract class BaseRibbonButtonActivity : IRibbonButtonActivity
    {
        /// <summary>
        /// ICommand exposed through CommandHandler. It is always executable and forwards each
        /// invocation to ButtonClicked, with the command parameter as sender.
        /// </summary>
        internal class RibbonButtonCommadHandler : System.Windows.Input.ICommand
        {
            public delegate void RibbonButtonEventHandler(object sender, EventArgs args);
            public event System.EventHandler CanExecuteChanged;
            public event RibbonButtonEventHandler ButtonClicked;

            #region ICommand implementation
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                // ButtonClicked is raised without a null check. The enclosing class's constructor
                // subscribes right after creating the handler, so it has a listener.
                ButtonClicked(parameter, new EventArgs());
            }
            #endregion
        }

        RibbonButtonCommadHandler commandHandler;

        public BaseRibbonButtonActivity()
        {
            commandHandler = new RibbonButtonCommadHandler();
            commandHandler.ButtonClicked += commandHandler_ButtonClicked;
        }

        /// <summary>
        /// Execute runs before Clicked is raised, so Clicked listeners see the state after the
        /// activity's work.
        /// </summary>
        void commandHandler_ButtonClicked(object sender, EventArgs args)
        {
            Execute();
            if (Clicked != null)
            {
                Clicked(this, new EventArgs());
            }
        }

        protected virtual void DoRefresh(RibbonButton button)
        {
        }

        public virtual void Execute()
        {
        }
        public void Refresh()
        {
            // Does nothing when the ribbon does not exist yet or no RibbonButton with this Id is
            // found, so calling Refresh early has no effect.
            if (ComponentManager.Ribbon != null)
            {
                RibbonButton button = ComponentManager.Ribbon.FindItem(Id, false) as RibbonButton;

                if (button != null)
                {
                    DoRefresh(button);
                }
            }
        }

        public event EventHandler Clicked;

        public abstract string Name { get; }

        public abstract string Id { get; }
        public abstract string Caption { get; }
        public abstract string Image { get; }
        /// <summary>
        /// Default dialog size is 480 high by 600 wide. Dialog activities override both with values
        /// from clientData.
        /// </summary>
        public virtual int Height
        {
            get
            {
                return 480;
            }
        }
        public virtual int Width
        {
            get
            {
                return 600;
            }
        }

        public System.Windows.Input.ICommand CommandHandler
        {
            get
            {
                return commandHandler;
            }
        }

        public virtual RibbonItemSize Size
        {
            get
            {
                return RibbonItemSize.Large;
            }
        }
        public virtual Orientation Orientation
        {
            get
            {
                return Orientation.Vertical;
            }
        }
        public virtual bool Toggled
        {
            get
            {
                return false;
            }
        }
    }
}
