/*
 * A component whose only setup is an empty container, which it disposes along with itself. The
 * second constructor registers the instance with the given container, so that container disposes
 * it.
 */
using System.ComponentModel;

namespace BelreVex
{
    public class Component1 : Component
    {
        private System.ComponentModel.IContainer components = null;

        public Component1()
        {
            InitializeComponent();
        }

        public Component1(IContainer container)
        {
            container.Add(this);

            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
