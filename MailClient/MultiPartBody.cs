/*
 * Keeps a multipart body as a list of Email parts and mirrors that list into the contents file the
 * base class names. Building writes a "--" plus boundary line before each part, lets each part
 * append itself, and closes with the boundary plus "--". Parse goes the other way: it cuts a file
 * at boundary lines into temp files, and each temp file becomes an Email. The search methods walk
 * the parts depth-first and descend into parts whose body is itself multipart.
 */
namespace MailClient {
	using System;
	using System.IO;
	using System.Collections;
	
	public class MultiPartBody : Body {
		const string BOUNDARY_PREFIX = "--";
		const string BOUNDARY_SUFFIX = "--";

		/// <summary>
		/// Setting Parts swaps this list without rewriting the contents file; the next AddPart
		/// rebuilds the file from the new list.
		/// </summary>
		ArrayList parts = new ArrayList();
		string	boundary = "";

		public MultiPartBody( string boundary ) {
			this.boundary = boundary;
		}
		public MultiPartBody( Email[] parts, string boundary ) : this( boundary ) {
			foreach ( Email eachPart in parts ) { 
				this.parts.Add( eachPart ); 
			}
			BuildFromParts();
		}		
		public void AddPart( Email part ) {
			parts.Add( part );
			// The whole file is rewritten on each call, so adding n parts one at a time writes it
			// n times.
			BuildFromParts();
		}
		public ArrayList Parts {
			get { return parts; }
			set { parts = value; }
		}
		
		private void BuildFromParts() {
			// Deleting first makes the appends below start from an empty file; FileMode.Append
			// then creates it again.
			File.Delete( contentsFilePath );

			foreach ( Email eachPart in parts ) { 
				AppendString( BOUNDARY_PREFIX + boundary + "\r\n" );
				eachPart.AppendToFile( contentsFilePath ); 
			}
			// With boundary "xyz" and two parts, the file reads "--xyz", CRLF, part one, "--xyz",
			// CRLF, part two, then "--xyz--", with no CRLF after the closing line.
			AppendString( BOUNDARY_PREFIX + boundary + BOUNDARY_SUFFIX );
		}
		
		private void AppendString( string s ) {
			FileStream fileStream = new FileStream( this.contentsFilePath, FileMode.Append );
			StreamWriter streamWriter = null;
			
			try {
				streamWriter = new StreamWriter ( fileStream );
				
				streamWriter.Write( s );
			}
			finally {
				if ( streamWriter != null ) {
					streamWriter.Close();
				}
			}		
		}
		#region Parse() function	
		/// <summary>
		/// Splits the stored message at lines starting with "--" plus the boundary; each stretch
		/// between two such lines becomes a temp file and then a new Email part. Blank lines are
		/// kept, so the one that ends a part's header still parts it from the part's body.
		/// </summary>
		public void Parse( string filePath ) {
			
			string line;
			StreamWriter streamWriter = null;
			StreamReader streamReader = null;

			base.Parse( filePath );	// Call base method.
			
			try {
				streamReader = new StreamReader ( filePath );
				string tmpFilePath = "";
				
				while( ( line = streamReader.ReadLine() ) != null ) {
					if ( line.StartsWith( BOUNDARY_PREFIX + boundary ) ) {
						if ( streamWriter != null ) {
							streamWriter.Close();
							streamWriter = null;

							parts.Add( new Email ( tmpFilePath ) );
						}
						// The closing line "--xyz--" ends in the suffix, so it finishes the last
						// part without opening a new one.
						if ( !line.EndsWith( BOUNDARY_SUFFIX ) ){
							tmpFilePath = Base.GetTempFilePath();
							streamWriter = new StreamWriter ( tmpFilePath );
							streamWriter.NewLine = Base.CRLF;
						}
					} 
					else {
						// Lines before the first boundary and after the closing one come while no
						// writer is open, and they are dropped.
						if ( streamWriter != null ) {
							// Write contents.
							streamWriter.WriteLine ( line );
						}
					}
				}
			}
			finally {
				if ( streamReader != null ) {
					streamReader.Close();
				}
				// If a file ends without a closing boundary, its last temp file is closed here but
				// never added as a part.
				if ( streamWriter != null ) {
					streamWriter.Close();
				}
			}
		}
		#endregion
		#region Search() functions
		public ArrayList SearchByField ( string fieldName, string requiredValue ) {
			ArrayList foundParts = new ArrayList();
			
			foreach ( Email eachPart in parts ) { 
				// The match is exact, case-sensitive string equality; a matching multipart part is
				// added before the matches found inside it.
				if ( eachPart.EmailHeader.GetFieldValue( fieldName ) ==  requiredValue ) {
					foundParts.Add( eachPart );
				}
				if ( eachPart.EmailBody is MultiPartBody ) {
					ArrayList innerFoundParts = ((MultiPartBody) eachPart.EmailBody).SearchByField(
						fieldName, 
						requiredValue
					);
					foundParts.AddRange( innerFoundParts );
				}
			}
			return foundParts;
		}
		
		public ArrayList GetAllParts () {
			ArrayList foundParts = new ArrayList();
			
			foreach ( Email eachPart in parts ) {
				// Only single-part leaves are returned; any other body is treated as multipart and
				// flattened recursively.
				if ( eachPart.EmailBody is SinglePartBody ) {
					foundParts.Add( eachPart );
				}
				else {
					ArrayList innerFoundParts = ((MultiPartBody) eachPart.EmailBody).GetAllParts();
					
					foundParts.AddRange( innerFoundParts );
				}
			}
			
			return foundParts;
		}

		public ArrayList SearchByFieldAttribute ( string fieldName, string attributeName ) {
			ArrayList foundParts = new ArrayList();
			
			foreach ( Email eachPart in parts ) { 
				if ( eachPart.EmailHeader.GetFieldAttribute( fieldName, attributeName ) != null  ) {
					foundParts.Add( eachPart );
				}
				if ( eachPart.EmailBody is MultiPartBody ) {
					ArrayList innerFoundParts = ((MultiPartBody) eachPart.EmailBody).SearchByFieldAttribute(
						fieldName, 
						attributeName
					);
					foundParts.AddRange( innerFoundParts );
				}
			}
			return foundParts;
		}
		
		public Email SearchByFilePath ( string filePath ) {
			foreach ( Email eachPart in parts ) { 
				// Only direct parts are checked, not nested ones; the first match wins, and null
				// means none.
				if ( eachPart.EmailBody.GetContentsFilePath() == filePath  ) {
					return eachPart;
				}
			}
			return null;
		}
		#endregion
	}
}
