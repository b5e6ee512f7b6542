/*
 * Shows the x86 code of a native method body in a tool window whose column headers are hidden and
 * blank. Disassemble decodes the code bytes and, for each instruction, adds a row with a label
 * from the running byte offset, the raw bytes in hex, the mnemonic and up to three operands. Rows
 * are appended and never cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using NetPE.Core.Metadata.Methods;
using NetPE.Disasm.x86;

namespace NetPE
{
    public class x86Disassembly : Form
    {

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader op;
        private System.Windows.Forms.ColumnHeader men;
        private System.Windows.Forms.ColumnHeader opd1;
        private System.Windows.Forms.ColumnHeader opd2;
        private System.Windows.Forms.ColumnHeader opd3;
        /// <summary>
        /// First column, holding the L_ label; it keeps the default width.
        /// </summary>
        private System.Windows.Forms.ColumnHeader adr;
        /// <summary>
        /// Pulire le risorse in uso.
        /// </summary>
        /// <param name="disposing">ossia true se le risorse gestite devono essere eliminate; false in caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Codice generato da Progettazione Windows Form

        /// <summary>
        /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            this.listView1 = new System.Windows.Forms.ListView();
            this.adr = new System.Windows.Forms.ColumnHeader();
            this.op = new System.Windows.Forms.ColumnHeader();
            this.men = new System.Windows.Forms.ColumnHeader();
            this.opd1 = new System.Windows.Forms.ColumnHeader();
            this.opd2 = new System.Windows.Forms.ColumnHeader();
            this.opd3 = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.BackColor = System.Drawing.Color.Black;
            this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.adr,
            this.op,
            this.men,
            this.opd1,
            this.opd2,
            this.opd3});
            this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView1.ForeColor = System.Drawing.Color.White;
            this.listView1.FullRowSelect = true;
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listView1.Location = new System.Drawing.Point(0, 0);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(694, 475);
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // adr
            // 
            this.adr.Text = "";
            // 
            // op
            // 
            this.op.Text = "";
            this.op.Width = 200;
            // 
            // men
            // 
            this.men.Text = "";
            this.men.Width = 100;
            // 
            // opd1
            // 
            this.opd1.Text = "";
            this.opd1.Width = 100;
            // 
            // opd2
            // 
            this.opd2.Text = "";
            this.opd2.Width = 100;
            // 
            // opd3
            // 
            this.opd3.Text = "";
            this.opd3.Width = 100;
            // 
            // x86Disassembly
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(694, 475);
            this.Controls.Add(this.listView1);
            this.Font = new System.Drawing.Font("Courier New", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.Name = "x86Disassembly";
            this.Text = "Disassembly";
            this.ResumeLayout(false);

        }

        #endregion

        public x86Disassembly()
        {
            InitializeComponent();
        }

        public void Disassemble(NativeMethodBody bdy)
        {
            // Operands come from the decoder; the raw bytes are read again through the reader so
            // they can be shown beside them.
            InstructionCollection i = Disasm.x86.Disassembler.Disassemble(bdy.Codes);
            // Counts bytes from the start of the body, so an instruction at byte 26 is labelled
            // L_001A.
            uint offset = 0;
            // The reader must advance by exactly each instruction's length, or the byte column
            // drifts from the instructions.
            BinaryReader r = new BinaryReader(new MemoryStream(bdy.Codes));
            foreach (Instruction ins in i)
            {
                ListViewItem litm = new ListViewItem();
                litm.Text = "L_" + offset.ToString("x4").ToUpper();
                // For three bytes BitConverter gives "55-8B-EC", and the Replace turns this into
                // "55 8B EC"; near the end of the stream ReadBytes returns fewer bytes than asked.
                litm.SubItems.Add(BitConverter.ToString(r.ReadBytes((int)ins.Length)).Replace('-', ' '));
                litm.SubItems.Add(ins.Mnemonic);
                // Operands are added only when present, so a null Operand1 with a set Operand2
                // puts Operand2 in the first operand column.
                if (ins.Operand1 != null)
                    litm.SubItems.Add(ins.Operand1.ToString());
                if (ins.Operand2 != null)
                    litm.SubItems.Add(ins.Operand2.ToString());
                if (ins.Operand3 != null)
                    litm.SubItems.Add(ins.Operand3.ToString());
                listView1.Items.Add(litm);
                // The offset is accumulated from instruction lengths, so the first instruction is
                // labelled L_0000.
                offset += ins.Length;
            }
        }
    }
}
