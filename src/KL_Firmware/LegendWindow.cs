/*
 * Shows a legend window with a sample device tile built from a random address, the fixed type
 * string and a random progress value, framed and filled with colors picked from two label columns.
 * The constructor builds ten device-state labels from StateDictionary on the left and one label
 * per FirmwareStateEnum value on the right. It marks one random label in each column with "> " and
 * schedules a delayed first paint. Clicking a label moves the marker within its column, takes the
 * label's back color and rerolls progress. Each change repaints the picture box through one
 * Graphics object created up front.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common;
using KL_Firmware.Common;
using KL_Firmware.Enums;
using KL_Firmware.Models;

namespace KL_Firmware
{
    public class LegendWindow : Form
    {
        private string _type;
        /// <summary>
        /// Created once from pictureBox1, and Redraw paints straight through it rather than from a
        /// Paint handler.
        /// </summary>
        private Graphics _graphics;

        /// <summary>
        /// Next(1, 251) has an exclusive upper bound, so the address is 1 to 250.
        /// </summary>
        private int _addr;
        /// <summary>
        /// Holds 0 to 10, and is drawn times ten as 0% to 100%.
        /// </summary>
        private int _progress;

        private IDictionary<int, Label> _leftLabels;
        private IDictionary<int, Label> _rightLabels;

        private System.Random _rnd;
        /// <summary>
        /// SelectLabel strips the first two characters of these labels, so they must always carry
        /// the "&gt; " prefix.
        /// </summary>
        private Label _selectedLeftLabel;
        private Label _selectedRightLabel;

        /// <summary>
        /// Fills the inner square, while _stateColor fills the larger square behind it.
        /// </summary>
        private Color _patchingColor;
        private Color _stateColor;

        private BrushHolder _brushHolder;
        private Image _overlay;

        /// <summary>
        /// The fonts are static and shared by every instance, so the old ones are disposed before
        /// being replaced. At the designer size rectSize is 127, giving about 21.2 and 18.1 point
        /// fonts.
        /// </summary>
        private void RecalculateFont(int rectSize)
        {
            AddressFont?.Dispose();
            MaTypeFont?.Dispose();
            ProgressFont?.Dispose();

            AddressFont = new Font(FontFamily.GenericMonospace, rectSize / 6f);
            MaTypeFont = new Font(FontFamily.GenericMonospace, rectSize / 7f);
            ProgressFont = new Font(FontFamily.GenericMonospace, rectSize / 6f);
        }

        public LegendWindow()
        {
            InitializeComponent();

            // The relative path resolves against the process's current directory.
            _overlay = Image.FromFile("Resources/legend_overlay.png");

            Text = "Легенда графического отображения";
            _graphics = pictureBox1.CreateGraphics();
            _brushHolder = new BrushHolder();
            
            _rnd = new System.Random();
            _leftLabels = new Dictionary<int, Label>();
            _rightLabels = new Dictionary<int, Label>();

            _type = "ИПР-И-А";
            _addr = _rnd.Next(1, 251);

            var uaStateLabel = new Label
            {
                Location = new System.Drawing.Point(15, 208),
                Name = "uaStateLabel",
                Size = new System.Drawing.Size(180, 17),
                TabIndex = 1,
                Text = "Состояние УА",
                Visible = true,
            };
            Controls.Add(uaStateLabel);

            // Builds ten rows spaced 20 pixels apart, from y 228 to y 408.
            for (int i = 0; i <= 9; i++)
            {
                // Item1 is the row text and Item2 its color.
                var state = StateDictionary.GetState(i, _type);
                var stateLabel = new Label
                {
                    BackColor = state.Item2,
                    Location = new System.Drawing.Point(15, 228 + i * 20),
                    Name = $"state_{i}_{_type}",
                    Size = new System.Drawing.Size(180, 17),
                    TabIndex = 2,
                    Text = state.Item1,
                    Visible = true,
                };

                stateLabel.Click += SelectLabel;

                toolTip1.SetToolTip(stateLabel, state.Item1);

                _leftLabels[i] = stateLabel;

                Controls.Add(stateLabel);
            }

            var patchStateLabel = new Label
            {
                Location = new System.Drawing.Point(200, 208),
                Name = "patchStateLabel",
                Size = new System.Drawing.Size(201, 17),
                TabIndex = 11,
                Text = "Состояние прошивки",
                Visible = true,
            };

            Controls.Add(patchStateLabel);

            // The right column has one row per enum value, in the order Enum.GetValues returns.
            var states = System.Enum.GetValues(typeof(FirmwareStateEnum))
                .Cast<FirmwareStateEnum>()
                .ToList();

            for (int i = 0; i < states.Count; i++)
            {
                var color = FirmwareStateDictionary.GetGraphicColor(states[i]);
                var state = FirmwareStateDictionary.GetState(states[i]);
                // The "f_" name prefix is how SelectLabel tells right-column labels from left
                // ones, whose names start with "state_".
                var firmwareStateLabel = new Label
                {
                    BackColor = color,
                    Location = new System.Drawing.Point(200, 228 + i * 20),
                    Name = $"f_state_{i}_{_type}",
                    Size = new System.Drawing.Size(201, 17),
                    TabIndex = 12 + i,
                    Text = state,
                    Visible = true,
                };

                firmwareStateLabel.Click += SelectLabel;

                toolTip1.SetToolTip(firmwareStateLabel, state);

                _rightLabels[i] = firmwareStateLabel;

                Controls.Add(firmwareStateLabel);
            }

            // Next(0, Count) always yields a valid key, since keys run from 0 to Count - 1.
            var leftIndex = _rnd.Next(0, _leftLabels.Count);
            var rightIndex = _rnd.Next(0, _rightLabels.Count);

            _leftLabels[leftIndex].Text = "> " + _leftLabels[leftIndex].Text;            
            _rightLabels[rightIndex].Text = "> " + _rightLabels[rightIndex].Text;

            _selectedLeftLabel = _leftLabels[leftIndex];
            _selectedRightLabel = _rightLabels[rightIndex];

            _patchingColor = _rightLabels[rightIndex].BackColor;
            _stateColor = _leftLabels[leftIndex].BackColor;
            
            _progress = _rnd.Next(0, 11);


            // The task is not awaited, so the constructor returns at once and the first Redraw
            // happens after the delay.
            OnStartup();
        }

        private async Task OnStartup()
        {
            await Task.Delay(200);

            Redraw();
        }

        private void SelectLabel(object sender, System.EventArgs e)
        {
            Label label = sender as Label;
            if (label == null)
                return;

            // Clicking the already-marked label strips its marker and adds it back, so it stays
            // marked exactly once, for example "> A" becomes "A" and then "> A" again.
            if (label.Name[0] == 'f')
            {
                _selectedRightLabel.Text = _selectedRightLabel.Text.Substring(2);
                label.Text = "> " + label.Text;
                _selectedRightLabel = label;
                _patchingColor = label.BackColor;
            }
            else
            {
                _selectedLeftLabel.Text = _selectedLeftLabel.Text.Substring(2);
                label.Text = "> " + label.Text;
                _selectedLeftLabel = label;
                _stateColor = label.BackColor;
            }

            // Progress is rerolled on every click, so the percentage changes even when the same
            // label is clicked.
            _progress = _rnd.Next(0, 11);

            Redraw();
        }

        private void Redraw()
        {
            _graphics.Clear(Color.White);

            // The square side is the smaller picture-box dimension minus 30. At 329 by 157 that is
            // min(299, 127) = 127.
            var rect = Math.Min(pictureBox1.Width - 30, pictureBox1.Height - 30);

            RecalculateFont(rect);

            _graphics.FillRectangle(_brushHolder.GetBrush(_stateColor), 85, 15, rect, rect);
            // The inner square shares the outer one's origin but is 10 pixels smaller, so the
            // state color shows only as a 10-pixel strip on the right and bottom.
            _graphics.FillRectangle(_brushHolder.GetBrush(_patchingColor), 85, 15, rect - 10, rect - 10);

            _graphics.DrawString(_addr.ToString(), AddressFont, _brushHolder.GetBrush(Color.Black), 85, 15);
            _graphics.DrawString(_type, MaTypeFont, _brushHolder.GetBrush(Color.Black), 85, 15 + AddressFont.Size + 2);

            // rect/4 uses integer division. At rect 127 the text's y is 15 + 127 - 21.17 - 31,
            // about 89.8.
            _graphics.DrawString($"{_progress * 10}%", ProgressFont, _brushHolder.GetBrush(Color.Black), 85, 15 + rect - ProgressFont.Size - rect/4);

            // Drawn last and unscaled at the origin, the overlay sits on top of the tile and text.
            _graphics.DrawImageUnscaled(_overlay, 0, 0);
        }

        private static Font AddressFont;
        private static Font MaTypeFont;
        private static Font ProgressFont;

        #region Заполнитель созданный Visual Studio - НЕ МЕНЯТЬ

        /// <summary>
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинной обрабатываемые ресурсы; иначе — ложь.</param>
        protected override void Dispose(bool disposing)
        {
            // components is assigned in InitializeComponent, so the extra resources are released
            // on an ordinary Dispose call.
            if (disposing && (components != null))
            {
                components.Dispose();
                _brushHolder.Dispose();
                _graphics.Dispose();
                _overlay.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(12, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(329, 157);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // LegendWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(353, 390);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "LegendWindow";
            this.Text = "LegendWindow";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.PictureBox pictureBox1;

        #endregion
    }
}
