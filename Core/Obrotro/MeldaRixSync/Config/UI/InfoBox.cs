/*
 * A small user control that pairs a 32-pixel-wide icon on the left with a text label filling the
 * rest of the width. Message reads and writes the label text directly. Assigning Icon records the
 * choice and swaps in the matching system icon as a bitmap. The constructor only records
 * Information as the choice, so no image appears until Icon is assigned.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Obrotro.MeldaRixSync.Config.UI {
    public class InfoBox : UserControl {
        #region Fields
        private System.ComponentModel.IContainer components;
        private PictureBox pictureBox1;
        private Label label1;
        #endregion
        private InfoBox.IconType iconType;
        #region Constructors
        public InfoBox() {
            //setting the default style
            InitializeComponent();
            iconType = InfoBox.IconType.Information;
        }
        #endregion

        #region Properties
        public String Message {
            get { return label1.Text; }
            set { label1.Text = value; }
        }
        /// <summary>
        /// Enum values not listed in the switch fall back to the Information icon. Each assignment
        /// creates a new bitmap from the system icon.
        /// </summary>
        public InfoBox.IconType Icon {
            get { return iconType; }
            set {
                iconType = value;

                switch (iconType) {
                case IconType.Information:
                    pictureBox1.Image = SystemIcons.Information.ToBitmap();
                    break;
                case IconType.Asterisk:
                    pictureBox1.Image = SystemIcons.Asterisk.ToBitmap();
                    break;
                case IconType.Error:
                    pictureBox1.Image = SystemIcons.Error.ToBitmap();
                    break;
                case IconType.Question:
                    pictureBox1.Image = SystemIcons.Question.ToBitmap();
                    break;
                case IconType.Warning:
                    pictureBox1.Image = SystemIcons.Warning.ToBitmap();
                    break;
                case IconType.Shield:
                    pictureBox1.Image = SystemIcons.Shield.ToBitmap();
                    break;
                case IconType.Application:
                    pictureBox1.Image = SystemIcons.Application.ToBitmap();
                    break;
                case IconType.Exclamation:
                    pictureBox1.Image = SystemIcons.Exclamation.ToBitmap();
                    break;
                case IconType.Hand:
                    pictureBox1.Image = SystemIcons.Hand.ToBitmap();
                    break;
                case IconType.WinLogo:
                    pictureBox1.Image = SystemIcons.WinLogo.ToBitmap();
                    break;
                default:
                    pictureBox1.Image = SystemIcons.Information.ToBitmap();
                    break;
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Disposes the designer container only on explicit disposal, then lets the base class
        /// release the child controls.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// The label is added before the picture box, so during docking the picture takes its left
        /// strip first and the label fills what remains. The label shows the placeholder text
        /// label1 until Message is set.
        /// </summary>
        private void InitializeComponent() {
            pictureBox1 = new PictureBox();
            label1 = new Label();
            ((ISupportInitialize)(pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            pictureBox1.Dock = DockStyle.Left;
            pictureBox1.Location = new Point(0, 0);
            pictureBox1.Margin = new Padding(0);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(32, 75);
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            // 
            // label1
            // 
            label1.Dock = DockStyle.Fill;
            label1.Location = new Point(32, 0);
            label1.Name = "label1";
            label1.Padding = new Padding(3, 0, 0, 0);
            label1.Size = new Size(476, 75);
            label1.TabIndex = 1;
            label1.Text = "label1";
            // 
            // InfoBox
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(label1);
            this.Controls.Add(pictureBox1);
            this.Name = "InfoBox";
            this.Size = new Size(508, 75);
            ((ISupportInitialize)(pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        /// <summary>
        /// The Icon setter maps each of these names to the SystemIcons member with the same name;
        /// the order only affects the numeric values.
        /// </summary>
        public enum IconType {
            Information,
            Question,
            Asterisk,
            Warning,
            Error,
            Shield,
            Application,
            Exclamation,
            Hand,
            WinLogo
        }
    }
}
