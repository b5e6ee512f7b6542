/*
 * Shows the CIL of a managed method body in a tool window. Disassemble decodes the body's code
 * bytes in one call and adds one row per instruction to the upper list. Each row has the offset as
 * its text, and the opcode and, when present, the operand as sub-items. It then adds one text row
 * per exception clause to the lower list. The lists are created by InitializeComponent in the
 * constructor, so Disassemble must run after construction. Disassemble never clears either list,
 * so a second call appends its rows below the first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using NetPE.Core.Metadata.Methods;
using NetPE.Disasm.CIL;

namespace NetPE
{
    public class CilDisassembly : Form
    {

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader offset;
        private System.Windows.Forms.ColumnHeader opcode;
        private System.Windows.Forms.ColumnHeader operand;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ListView listView2;
        /// <summary>
        /// Sole column of the lower list, 500 wide, so each clause line fits in one cell.
        /// </summary>
        private System.Windows.Forms.ColumnHeader _try;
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
            this.offset = new System.Windows.Forms.ColumnHeader();
            this.opcode = new System.Windows.Forms.ColumnHeader();
            this.operand = new System.Windows.Forms.ColumnHeader();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.listView2 = new System.Windows.Forms.ListView();
            this._try = new System.Windows.Forms.ColumnHeader();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.BackColor = System.Drawing.Color.Black;
            this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.offset,
            this.opcode,
            this.operand});
            this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView1.ForeColor = System.Drawing.Color.White;
            this.listView1.FullRowSelect = true;
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listView1.Location = new System.Drawing.Point(0, 0);
            this.listView1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(444, 400);
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // offset
            // 
            this.offset.Text = "Offset";
            this.offset.Width = 100;
            // 
            // opcode
            // 
            this.opcode.Text = "OpCode";
            this.opcode.Width = 100;
            // 
            // operand
            // 
            this.operand.Text = "Operand";
            this.operand.Width = 200;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.listView1);
            this.splitContainer1.Panel1MinSize = 400;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.listView2);
            this.splitContainer1.Size = new System.Drawing.Size(444, 475);
            this.splitContainer1.SplitterDistance = 400;
            this.splitContainer1.TabIndex = 1;
            // 
            // listView2
            // 
            this.listView2.BackColor = System.Drawing.Color.Black;
            this.listView2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listView2.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._try});
            this.listView2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView2.ForeColor = System.Drawing.Color.White;
            this.listView2.FullRowSelect = true;
            this.listView2.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listView2.Location = new System.Drawing.Point(0, 0);
            this.listView2.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.listView2.Name = "listView2";
            this.listView2.Size = new System.Drawing.Size(444, 71);
            this.listView2.TabIndex = 1;
            this.listView2.UseCompatibleStateImageBehavior = false;
            this.listView2.View = System.Windows.Forms.View.Details;
            // 
            // _try
            // 
            this._try.Text = "Text";
            this._try.Width = 500;
            // 
            // CilDisassembly
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(550, 500);
            this.Controls.Add(this.splitContainer1);
            this.Font = new System.Drawing.Font("Courier New", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.Name = "CilDisassembly";
            this.Text = "Disassembly";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        public CilDisassembly()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the instruction list from the method body's code bytes, then lists one line per
        /// exception clause from every data section.
        /// </summary>
        public void Disassemble(ManagedMethodBody bdy)
        {
            InstructionCollection i = Disasm.CIL.Disassembler.Disassemble(bdy.Codes);
            foreach (Instruction ins in i)
            {
                ListViewItem litm = new ListViewItem(ins.GetOffsetString());
                litm.SubItems.Add(new ListViewItem.ListViewSubItem(litm, ins.OpCode.ToString()) { ForeColor = Color.Blue });
                // Instructions without an operand get only offset and opcode columns, so the row
                // has no third sub-item.
                if (ins.Operand!=null)
                    litm.SubItems.Add(new ListViewItem.ListViewSubItem(litm, ins.Operand.ToString()) { ForeColor = Color.Green });
                listView1.Items.Add(litm);
            }
            // Clauses from all data sections land in one list, ordered by section and then by each
            // section's own order.
            foreach (DataSection s in bdy.DataSections)
                foreach (ExceptionClause c in s)
                {
                    // For a catch clause with try 0x0010 length 0x8, class token 0x01000002 and
                    // handler 0x0018 length 0x4, the line becomes ".try L_0010 to L_0018 catch
                    // [0x01000002] handler L_0018 to L_001C".
                    string items = ".try L_";
                    // "x4" pads to at least four digits but never cuts, so an offset of 0x12345
                    // prints five digits; ToUpper only changes the letters.
                    items += c.TryOffset.ToString("x4").ToUpper();
                    items += " to L_";
                    // The end label is start plus length, so a try at 0x0010 of length 0x0008
                    // prints "L_0010 to L_0018".
                    items += (c.TryOffset + c.TryLength).ToString("x4").ToUpper();
                    // Flags are matched by equality, so a value that matches none of the four
                    // branches adds no text, and the handler offset then follows the try range
                    // with no "handler L_" before it.
                    if (c.Flags == ExceptionClauseFlags.Exception)
                    {
                        // Catch clauses show the metadata token of the caught class as eight
                        // upper-case hex digits.
                        items +=" catch ["+"0x"+ c.ClassToken.Token.Value.ToString("x8").ToUpper()+"] handler L_";
                    }
                    else if(c.Flags==ExceptionClauseFlags.Filter)
                    {
                        // The filter offset is formatted with eight digits, unlike the four used
                        // for the other labels.
                        items+=" filter L_"+ c.FilterOffset.ToString("x8").ToUpper()+" handler L_";
                    }
                    else if(c.Flags==ExceptionClauseFlags.Finally)
                    {
                        items += " finally handler L_";
                    }
                    else if(c.Flags==ExceptionClauseFlags.Fault)
                    {
                        items += " fault handler L_";
                    }
                    // Each branch above ends its text with "handler L_", so only the handler range
                    // is appended here.
                    items += c.HandlerOffset.ToString("x4").ToUpper();
                    items += " to L_";
                    items += (c.HandlerOffset + c.HandlerLength).ToString("x4").ToUpper();
                    listView2.Items.Add(new ListViewItem(items));
                }
        }
    }
}
