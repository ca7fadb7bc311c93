using System.Collections.Generic;namespace CLibrary
{
public partial class CLib
{
	private partial class TokenList
	{
		public int Count() { return _list.Count; }
		/// <summary>
		/// Blanks, comments and line ends are stepped over, and Pos is left on the token returned.
		/// Past the end a "null" token is returned.
		/// </summary>
		public Token Current()
		{
			while (Pos < _list.Count && (_list[Pos].Type == Type.Blank || _list[Pos].Type == Type.Comment || _list[Pos].Type == Type.Eol)) { Pos++; }
			return this[Pos];
		}
		public bool IsToken(Type type) { return Current().IsToken(type); }
		public bool IsToken(Type type, string text) { return Current().IsToken(type, text); }
		/// <summary>
		/// Pos stops at Count, so PrevToken at the end is still the last token.
		/// </summary>
		public void MoveNext() { Current(); if (Pos < _list.Count) { Pos++; } }
		/// <summary>
		/// The token after the current one; Pos is not moved.
		/// </summary>
		public Token NextToken() { int p = Pos; MoveNext(); Token s = Current(); Pos = p; return s; }
		public Token PrevToken() { return this[Pos - 1]; }
		/// <summary>
		/// The token is copied and gets this list's next key, so changing it leaves the source
		/// token (a macro body, for example) as it was.
		/// </summary>
		public void Add(Token s) { Add(s.Text, s.Type, s.DataType, s.Value, s.Line, s.Location); }
		public void Add(TokenList list) { foreach (Token s in list._list) { Add(s); } }
		public void Add(string text, Type type, int line) { Add(text, type, DType.Int, 0, line, ""); }
		public void Add(string text, Type type, DType dtype, double val, int line) { Add(text, type, dtype, val, line, ""); }
		public void Clear() { _list.Clear(); Pos = 0; indexkey = 0; }
		public void Commit() { commit = Pos; }
		public void RollBack() { Pos = commit; }
		/// <summary>
		/// Equal when every token has the same type and text.
		/// </summary>
		public bool Compare(TokenList list)
		{
			if (_list.Count != list._list.Count) { return false; }
			for (int i = 0; i < _list.Count; i++) { if (!_list[i].IsToken(list._list[i].Type, list._list[i].Text)) { return false; } }
			return true;
		}
		public bool Contains(Type type) { return _list.Exists(s => s.IsToken(type)); }
		public bool Contains(Type type, string text) { return _list.Exists(s => s.IsToken(type, text)); }
		public string[] RebuildText() { return RebuildText(0, _list.Count); }
		/// <summary>
		/// Rebuilds the tokens from start up to, but not including, end. A new string starts where
		/// the line number changes. Strings and chars are escaped and quoted again; line ends are
		/// left out.
		/// </summary>
		public string[] RebuildText(int start, int end)
		{
			List<string> text = new List<string> { "" };
			for (int i = start; i < end && i < _list.Count; i++)
			{
				if (i > start && _list[i].Line != _list[i - 1].Line) { text.Add(""); }
				switch (_list[i].Type)
				{
					case Type.String: text[text.Count - 1] += "\"" + Common.Encode.Escape(_list[i].Text).Replace("\"", "\\\"") + "\""; break;
					case Type.Char: text[text.Count - 1] += "'" + Common.Encode.Escape(_list[i].Text).Replace("'", "\\'") + "'"; break;
					case Type.Eol: break;
					default: text[text.Count - 1] += _list[i].Text; break;
				}
			}
			return text.ToArray();
		}
		public void Remove() { _list.RemoveAt(_list.Count - 1); }
		/// <summary>
		/// Removes the tokens from start through end, both included.
		/// </summary>
		public void Remove(int start, int end) { _list.RemoveRange(start, end - start + 1); }
		/// <summary>
		/// Called just after '{': returns the tokens through the matching '}' and leaves Pos after it.
		/// </summary>
		public TokenList SkipToEOB()
		{
			TokenList list = new TokenList();
			int nest = 1;
			while (nest > 0 && !IsToken(Type.Null))
			{
				if (IsToken(Type.LCurl)) { nest++; }
				if (IsToken(Type.RCurl)) { nest--; }
				list.Add(Current());MoveNext();
			}
			return list;
		}
		/// <summary>
		/// Called just after '(': returns the tokens through the matching ')' and leaves Pos after it.
		/// </summary>
		public TokenList SkipToEOP()
		{
			TokenList list = new TokenList();
			int nest = 1;
			while (nest > 0 && !IsToken(Type.Null))
			{
				if (IsToken(Type.LParen)) { nest++; }
				if (IsToken(Type.RParen)) { nest--; }
				list.Add(Current());MoveNext();
			}
			return list;
		}
		/// <summary>
		/// Called just after '(': one list per parameter up to the matching ')', where Pos is left.
		/// As in GetExpression, iscomma true keeps top-level commas inside the item; false splits
		/// there. "()" gives no list, and ",," or a trailing comma gives an empty one.
		/// </summary>
		public List<TokenList> Split(bool iscomma)
		{
			List<TokenList> param = new List<TokenList>();
			int nest = 0;
			while ((nest > 0 || !IsToken(Type.RParen)) && !IsToken(Type.Null))
			{
				if (param.Count == 0) { param.Add(new TokenList()); }
				if (nest == 0 && IsToken(Type.Comma) && !iscomma) { param.Add(new TokenList());MoveNext(); continue; }
				if (IsToken(Type.LParen)) { nest++; }
				if (IsToken(Type.RParen)) { nest--; }
				param[param.Count - 1].Add(Current());MoveNext();
			}
			return param;
		}
		/// <summary>
		/// Drops blanks, comments and line ends from both ends of the list.
		/// </summary>
		public void Trim()
		{
			while (_list.Count > 0 && (_list[0].Type == Type.Blank || _list[0].Type == Type.Comment || _list[0].Type == Type.Eol)) { _list.RemoveAt(0); }
			while (_list.Count > 0 && (_list[_list.Count - 1].Type == Type.Blank || _list[_list.Count - 1].Type == Type.Comment || _list[_list.Count - 1].Type == Type.Eol)) { _list.RemoveAt(_list.Count - 1); }
		}
	}
}
}
