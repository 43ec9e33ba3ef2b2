/*
 * Loads an email's first text/plain part into a rich text box below a bold From, To, Subject and
 * Date header. It then prints or previews that text by laying it out word by word. BeginPrint
 * fixes the paper size, swapped in landscape, and resets the layout. Each PrintPage call lays text
 * out from richTextBoxPosition and stores where the next page resumes, with zero meaning the text
 * is done; xPos, yPos and currentWord carry the layout between calls.
 */
namespace MailClient
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Drawing.Printing;
	
	public class PrintWindow : System.Windows.Forms.Form {
		const int LINE_SEPARATION = 3;
		
		private MessageManager  messageManager;
		PrintDialog printDialog = new PrintDialog();
		public PageSetupDialog pageSetupDialog = new PageSetupDialog();
		PrintDocument printDocument = new PrintDocument();
		PrintPreviewDialog printPreviewDialog;
		private System.Windows.Forms.RichTextBox richTextBox;
		private System.ComponentModel.Container components;
		string currentWord = "";
		int xPos = 0;
		int yPos = 0;
		int paperHeight = 0;
		int paperWidth = 0;
		/// <summary>
		/// Index in the box text where the next page starts; it is zero both before the first page
		/// and after the last.
		/// </summary>
		int richTextBoxPosition;
		public PrintWindow() {
			// This runs first because it replaces printDocument with the instance wired to the
			// print events; the dialogs are linked afterwards so they share that instance.
			InitializeComponent();

			messageManager = new MessageManager( Base.GetUniqueID() );
			richTextBox.Font = Base.config.printerFont;
			printDialog.Document = printDocument;
			pageSetupDialog.Document = printDocument;
			pageSetupDialog.PageSettings.PaperSize = GetA4PaperSize();
		}
		/// <summary>
		/// Returns null when the default printer lists no A4 size. A size is taken as A4 by its
		/// kind or by its name, since Mono lists the printer's A4 as a custom kind.
		/// </summary>
		public static PaperSize GetA4PaperSize() {
			PrinterSettings printerSettings = new PrinterSettings();
			
			foreach ( PaperSize paperSize in printerSettings.PaperSizes ) {
				if ( paperSize.Kind == PaperKind.A4 || paperSize.PaperName == "A4" ) {
					return paperSize;
				}
			}
			return null;
		}
		protected override void Dispose( bool disposing ) {
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.richTextBox = new RichTextBox();
			this.printDocument = new PrintDocument();
			this.SuspendLayout();
			// 
			// richTextBox
			// 
			this.richTextBox.Dock = DockStyle.Fill;
			this.richTextBox.Name = "richTextBox";
			this.richTextBox.Size = new System.Drawing.Size( 292, 266 );
			this.richTextBox.TabIndex = 0;
			this.richTextBox.Text = "";
			// 
			// printDocument
			// 
			this.printDocument.BeginPrint += new PrintEventHandler ( this.PrintDocumentBeginPrint );
			this.printDocument.PrintPage += new PrintPageEventHandler ( this.PrintDocumentPrintPage );
			//
			// PrintWindow
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF( 5F, 13F );
			this.ClientSize = new Size( 292, 266 );
			this.Controls.AddRange( new System.Windows.Forms.Control[] { this.richTextBox } );
			this.Name = "PrintWindow";
			this.Text = "PrintWindow";
			this.Load += new EventHandler( this.PrintWindow_Load );
			this.ResumeLayout( false );
		}
		private void PrintWindow_Load( object sender, EventArgs e ) {
		}
		#region Public functions (PrintFile, PrintPreviewFile, ShowPrintDialog, ShowPageSetupDialog )
		private void ShowFile( string filePath ) {
			// PrintFile and PrintPreviewFile already hold this lock, and a monitor can be
			// re-entered by the same thread, so the nested lock does not block.
			lock ( this ) {
				Email email = new Email( filePath );
				Email textEmail = email.FindFirstMessage( "text/plain" );
				if ( textEmail != null ) {
					string header = email.EmailHeader.GetField( "From" ).ToString() + "\r\n" +
						email.EmailHeader.GetField( "To" ).ToString() + "\r\n" +
						email.EmailHeader.GetField( "Subject" ).ToString() + "\r\n" +
						email.EmailHeader.GetField( "Date" ).ToString();
					// The decoded text is read back out of the box and written again so the header
					// comes first, with each append preceded by the font it should carry.
					messageManager.ShowMessage( richTextBox, textEmail.DecodeToFile() );

					string messageText = richTextBox.Text;
					richTextBox.Text = "";
					richTextBox.SelectionFont = new Font( Base.config.printerFont, FontStyle.Bold );
					richTextBox.AppendText( header + "\r\n\r\n" );
					richTextBox.SelectionFont = Base.config.printerFont;
					richTextBox.AppendText( messageText );
				}
				else {
					Base.MessageNotification.Message( "The email does not appear to contain the requested type of message." );
				}
			}
		}
		private void Print() {
			// Mono's preview leaves its own controller on the document, so each print sets the
			// printer's; a preview replaces that one again.
			printDocument.PrintController = new StandardPrintController();
			printDocument.Print();
		}
		public void PrintFile( string filePath ) {
			lock ( this ) { 
				ShowFile( filePath );
				Print(); 
			};
		}
		public void PrintPreviewFile( string filePath ) {
			lock ( this ) {
				ShowFile( filePath );

				printPreviewDialog = new PrintPreviewDialog();
				printPreviewDialog.Document = this.printDocument;
				printPreviewDialog.WindowState = FormWindowState.Maximized;
				printPreviewDialog.Show();
			}
		}
		#endregion
		#region Private functions (Print graphics)
		private void DrawWord( Graphics graphics, Font font, Color color,string word ) {
			SizeF wordSize = graphics.MeasureString( currentWord, font );

			using ( SolidBrush brush = new SolidBrush( color ) ) {
				graphics.DrawString( this.currentWord, font, brush, this.xPos, this.yPos );
			}
			// For a word 50 units wide and a font 14 high, xPos moves by 44 + 7 = 51; the half
			// height stands for the space.
			xPos += (int) wordSize.Width - 6;    // 6 is the space existing between each letter.
			xPos += font.Height / 2;
			currentWord = "";
		}

		private void LineBreak( Font f ) {
			// With a font 14 high, the next line starts 17 units lower, back at the left margin.
			yPos += f.Height + LINE_SEPARATION;
			xPos = pageSetupDialog.PageSettings.Margins.Left;
		}

		private void PrintPage( Graphics g ) {
			int left = pageSetupDialog.PageSettings.Margins.Left;
			int right = pageSetupDialog.PageSettings.Margins.Right;

			// Only yPos is reset per page; xPos is already at the left margin, from BeginPrint or
			// from the line break that ended the last page.
			yPos = pageSetupDialog.PageSettings.Margins.Top;

			for ( int i = richTextBoxPosition; i < richTextBox.Text.Length; ++i ) {
				char nextChar = richTextBox.Text[i];
				// Each character queues steps in order: 'd' draws the held word and 'l' breaks the
				// line.
				string action = "";

				// Selecting the character makes SelectionFont and SelectionColor its own, so a
				// held word is drawn in the font of the space or newline that ends it.
				richTextBox.Select( i, 1 );
				if( nextChar == '\n' ) {
					action = action + 'd';
					action = action + 'l';
				} 
				else if ( nextChar == ' ' || nextChar == '\t') {
					SizeF size = g.MeasureString( this.currentWord, richTextBox.SelectionFont );

					// If the held word would pass the right margin, the line breaks before the
					// word is drawn, so it starts the next line.
					if ( xPos + (int) size.Width >= paperWidth - right ) {
						action = action + 'l';
					}
					action = action + 'd';
				}
				else if ( nextChar != '\r' ) {
					currentWord += nextChar;
					// A word as wide as the whole printable width is drawn and broken off where it
					// stands, and the next letter starts a new word on the next line.
					if ( (int) g.MeasureString( currentWord, richTextBox.SelectionFont ).Width >= paperWidth - right - left ) {
						action = action + 'd';
						action = action + 'l';
					}
					else if ( i == richTextBox.Text.Length - 1 ) {
						action = action + 'd';
					}
				}

				for ( int ind = 0; ind < action.Length; ++ind ) {
					if ( action[ind] == 'd' ) {
						DrawWord ( g, richTextBox.SelectionFont, richTextBox.SelectionColor, currentWord );
					}
					else if ( action[ind] == 'l' ) {
						LineBreak( richTextBox.SelectionFont );
						// When the break comes before the draw, the word is still held; rereading
						// this space on the next page draws it there.
						if ( yPos > paperHeight - pageSetupDialog.PageSettings.Margins.Bottom ) {
							// After a word was drawn, this character is done, and the next page
							// starts after it.
							richTextBoxPosition = ind > 0 ? i + 1 : i;
							return;
						}
					}
				}
			}
			// A word still held at the end, as before the last '\r' that Mono's LoadFile leaves, is
			// drawn too.
			if ( currentWord.Length > 0 ) {
				DrawWord ( g, richTextBox.SelectionFont, richTextBox.SelectionColor, currentWord );
			}
			// Zero tells PrintDocumentPrintPage that this was the last page.
			richTextBoxPosition = 0;
		}
		public DialogResult ShowPrintDialog() {
			return printDialog.ShowDialog();
		}
		public DialogResult ShowPageSetupDialog() {
			return pageSetupDialog.ShowDialog();
		}
		#endregion
		private void PrintDocumentPrintPage( object sender, PrintPageEventArgs e) {
			if ( !e.Cancel ) {
				Graphics graphics = e.Graphics;
				// The layout is in hundredths of an inch, as the page settings are; Mono's printer
				// graphics takes each unit as a point, so it is scaled to match, while a preview's
				// graphics already takes hundredths. Mono hands one graphics to every page of a
				// job, so the scaling is undone after each page.
				System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
				if ( Type.GetType( "Mono.Runtime" ) != null && !printDocument.PrintController.IsPreview ) {
					// 0.72 turns one inch, which is 100 hundredths, into 72 points.
					graphics.ScaleTransform( 0.72f, 0.72f );
				}
				this.PrintPage ( graphics );
				graphics.Restore( state );
				// A non-zero position means PrintPage stopped at the bottom margin with text left
				// over.
				if ( this.richTextBoxPosition != 0 ) {
					e.HasMorePages = true;
					return;
				}
				e.HasMorePages = false;
			}
		}
		private void PrintDocumentBeginPrint( object sender, PrintEventArgs e ) {
			// A4, 827 by 1169 hundredths of an inch, gives paperWidth 1169 and paperHeight 827 in
			// landscape.
			if ( pageSetupDialog.PageSettings.Landscape ) {
				paperHeight = pageSetupDialog.PageSettings.PaperSize.Width;
				paperWidth = pageSetupDialog.PageSettings.PaperSize.Height;
			}
			else {
				paperHeight = pageSetupDialog.PageSettings.PaperSize.Height;
				paperWidth = pageSetupDialog.PageSettings.PaperSize.Width;
			}
			this.xPos = pageSetupDialog.PageSettings.Margins.Left;
			// Resetting here makes each job, previews included, start from the top of the text.
			this.richTextBoxPosition = 0;
		}
	}
}
