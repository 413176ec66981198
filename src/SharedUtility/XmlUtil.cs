/*
 * Static helpers for reading typed values from XML attributes and node text, formatting XML,
 * building XPath strings for nodes, and extracting the text between two nodes. A name table and a
 * namespace manager are created on first request and then shared by every caller. GenerateXPath
 * uses that shared manager, through GetNamespacePrefix, to put the XHTML_PRE prefix on steps in
 * that namespace. GetFragmentText relies on FindEndNode for a depth-first walk and on GetNodeText
 * for the end node's own text.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Collections;

namespace SharedUtility
{
	public static class XmlUtil
	{
		/// <summary>
		/// Both caches stay null until their getter first runs; every later call returns the same
		/// instance.
		/// </summary>
		private static XmlNameTable nameTable;
		private static XmlNamespaceManager namespaceManager;

		public static XmlNameTable GetNameTable()
		{
			if (nameTable == null)
			{
				XmlDocument doc = new XmlDocument();
				nameTable = doc.NameTable;
			}
			return nameTable;
		}

		public static XmlNamespaceManager GetNamespaceManager()
		{
			if (namespaceManager == null)
			{
				namespaceManager = new XmlNamespaceManager(GetNameTable());
				// XHTML_PRE and XHTML_NS are read only here, so changing those public fields after
				// the first call does not change the mapping the shared manager holds.
				namespaceManager.AddNamespace(XHTML_PRE, XHTML_NS);
			}
			return namespaceManager;
		}

    /// <summary>
    /// Required form: a missing attribute raises ArgumentNullException whose message names the
    /// attribute. An attribute that is present but empty comes back as "" and does not throw.
    /// </summary>
    public static string GetAttributeValue(XmlNode node, string attribute)
    {
      string result = GetAttributeValue(node, attribute, null);
      if (result == null)
        throw new ArgumentNullException(string.Format(RecordLinkingFramework.ProjectStrings.TheRequiredAttributeWasNotFound, attribute));
      return result;
    }

		/// <summary>
		/// The default is returned only when the attribute is absent, not when its value is empty.
		/// </summary>
		public static string GetAttributeValue(XmlNode node, string attribute, string defaultValue)
		{
			string result;
			XmlNode attributeNode = node.Attributes.GetNamedItem(attribute);
			if (attributeNode != null)
			{
				result = attributeNode.Value;
			}
			else
				result = defaultValue;
			return result;
		}

		public static bool GetAttributeBool(XmlNode node, string attribute, bool defaultValue)
		{

			string resultString = GetAttributeValue(node, attribute, null);
			if (resultString != null)
				defaultValue = bool.Parse(resultString);
			return defaultValue;
		}

		/// <summary>
		/// The default covers only a missing attribute; a present but empty or non-numeric value
		/// still reaches Int32.Parse and throws.
		/// </summary>
		public static int GetAttributeInt(XmlNode node, string attribute, int defaultValue)
		{
			string resultString = GetAttributeValue(node, attribute, null);
			if (resultString != null)
				defaultValue = Int32.Parse(resultString);
			return defaultValue;
		}

    public static int GetAttributeInt(XmlNode node, string attribute)
    {
      string resultString = GetAttributeValue(node, attribute);
      return Int32.Parse(resultString);
    }

		public static long GetAttributeLong(XmlNode node, string attribute, long defaultValue)
		{
			string resultString = GetAttributeValue(node, attribute, null);
			if (resultString != null)
				defaultValue = Int64.Parse(resultString);
			return defaultValue;
		}

    public static long GetAttributeLong(XmlNode node, string attribute)
    {
      string resultString = GetAttributeValue(node, attribute);
      return Int64.Parse(resultString);
    }

		/// <summary>
		/// Parses in base 16, so "ff" gives 255; an absent attribute returns defaultValue.
		/// </summary>
		public static uint GetAttributeHexUint(XmlNode node, string attribute, uint defaultValue)
		{
			string resultString = GetAttributeValue(node, attribute, null);
			if (resultString != null)
				defaultValue = Convert.ToUInt32(resultString, 16);
			return defaultValue;
		}

		public static string GetAttributeValue(XmlReader reader, string attribute, string defaultValue)
		{
			string returnValue = reader.GetAttribute(attribute);
            
			if (returnValue == null)
				returnValue = defaultValue;

			return returnValue;
		}

    public static string GetAttributeValue(XmlReader reader, string attribute)
    {
      string result = GetAttributeValue(reader, attribute, null);
      if (result == null)
        throw new ArgumentNullException(string.Format(RecordLinkingFramework.ProjectStrings.TheRequiredAttributeWasNotFound, attribute));
      return result;
    }


    // New version that incorporates indentation -- used for debug
    public static void PrettyPrint(XmlDocument document, TextWriter textWriter)
    {
      XmlTextWriter textWriterX = new XmlTextWriter(textWriter);
      textWriterX.Formatting = Formatting.Indented;
      document.WriteContentTo(textWriterX);
      textWriterX.Flush();
    }

		public static void PrettyPrint(string xmlText, TextWriter textWriter)
		{
			XmlDocument document = new XmlDocument();
			document.Load(new StringReader(xmlText));

			XmlTextWriter textWriterX = new XmlTextWriter(textWriter);
			textWriterX.Formatting = Formatting.Indented;
            // Unlike the XmlDocument overload above, this writer quotes attribute values with
            // single quotes.
            textWriterX.QuoteChar = '\'';
			document.WriteContentTo(textWriterX);
			textWriterX.Flush();
		}

		/// <summary>
		/// Shorthand that always keeps the root element in the output.
		/// </summary>
		public static string PrettyPrint (string xmlText, bool indent)
		{
			return PrettyPrint(xmlText, indent, true);
		}

		/// <summary>
		/// Code to pretty print xml strings
		/// </summary>
		/// <param name="xmlText">Raw xml.</param>
		/// <param name="indent">Flag indicating if we're going to indent</param>
		/// <returns>Formatted XML</returns>
		public static string PrettyPrint (string xmlText, bool indent, bool includeRoot)
		{
			XmlDocument document = new XmlDocument();
			document.Load(new StringReader(xmlText));
			StringWriter sw = new StringWriter();
			XmlTextWriter xtw = new XmlTextWriter(sw);
			if (indent)
			xtw.Formatting = Formatting.Indented;

			xtw.QuoteChar = '\'';
			// With includeRoot false, only the children of the document element are written, so
			// the root's own tags and anything outside it, such as an XML declaration, are
			// dropped.
			if (includeRoot)
				document.WriteContentTo(xtw);
			else
				document.DocumentElement.WriteContentTo(xtw);
			xtw.Flush();
			return sw.ToString();
		}

    /// <summary>
    /// Builds the path bottom-up: each step is pushed on a stack while climbing toward the document
    /// element, then the root is written and the stack is read from the top down. For
    /// &lt;a&gt;&lt;b/&gt;&lt;b&gt;&lt;c/&gt;&lt;/b&gt;&lt;/a&gt; and node c, the pushes are "c[1]"
    /// then "b[2]". The loop stops at a, and the result is "/a/b[2]/c[1]". The root step carries no
    /// position.
    /// </summary>
    public static string GenerateXPath(XmlNode node)
    {
      StringBuilder xpath = new StringBuilder();
      Stack s = new Stack();

      while (node.ParentNode != node.OwnerDocument)
      {
        // An attribute's ParentNode is null, so the climb continues from its OwnerElement. Text
        // nodes become text()[n], counted among their same-named siblings.
        if (node.NodeType == XmlNodeType.Attribute)
        {
          s.Push("@" + node.Name);
          node = ((XmlAttribute)node).OwnerElement;
        }
        else if (node.NodeType == XmlNodeType.Text)
        {
          s.Push("text()[" + GetParentPosition(node).ToString() + "]");
          node = node.ParentNode;
        }
        else
        {
          string next;
          string prefix = GetNamespacePrefix(node);

          next = prefix + node.Name + "[" + GetParentPosition(node).ToString() + "]";

          s.Push(next);

          node = node.ParentNode;
        }
      }

      // Reached once the node's parent is the document, so this is the document element. It gets
      // its prefix but no index.
      xpath.Append("/" + GetNamespacePrefix(node)+ node.Name);

      foreach (string val in s)
      {
        xpath.Append("/" + val);
      }
      return xpath.ToString();
    }

    /// <summary>
    /// Only namespaces registered in the shared manager yield a prefix. Any other namespace, or an
    /// empty prefix, gives "".
    /// </summary>
    public static string GetNamespacePrefix(XmlNode node)
    {
      string prefix = GetNamespaceManager().LookupPrefix(node.NamespaceURI);

      if (prefix != null && prefix.Length > 0)
        return prefix + ":";
      else
        return "";
    }

    /// <summary>
    /// Get the names of all the ancestors of this node. The containing document node is not included.
    /// </summary>
    /// <param name="node">The node to search.</param>
    /// <returns></returns>
    public static ArrayList GetAncestorNames(XmlNode node)
    {
      // The list begins with the node's own name and ends with the document element's name. An
      // element nested three levels deep yields three entries, innermost first.
      ArrayList returnArray = new ArrayList();

      while (node.ParentNode != node.OwnerDocument)
      {
        returnArray.Add(node.Name);
        node = node.ParentNode;
      }
      returnArray.Add(node.Name);
      return returnArray;
    }

    /// <summary>
    /// Returns a 1-based index among siblings that share this node's Name, counting until the node
    /// itself is reached. A node without a parent gets 0. For
    /// &lt;a&gt;&lt;b/&gt;&lt;c/&gt;&lt;b/&gt;&lt;/a&gt; the second b gets 2.
    /// </summary>
    public static int GetParentPosition(XmlNode node)
    {
      int position = 0;
      if (node.ParentNode == null)
        return position;

      XmlNodeList siblings = node.ParentNode.ChildNodes;

      foreach (XmlNode cnode in siblings)
      {
        if (String.Compare(cnode.Name, node.Name) == 0)
        {
          position++;
          if (cnode.Equals(node))
            break;
        }
      }
      return position;
    }

    /// <summary>
    /// This function takes a set of XmlNodes and returns the concatenated
    /// text value from one node to the next, inclusive.  The second
    /// node does not need to be a sibling but should follow the first node.
    /// </summary>
    /// <param name="startNode"></param>
    /// <param name="startPos"></param>
    /// <param name="endNode"></param>
    /// <param name="endPos"></param>
    /// <returns></returns>
    public static string GetFragmentText(XmlNode startNode, int startPos, XmlNode endNode, int endPos)
    {
      // Gathers text in document order from startNode up to endNode, joining the trimmed pieces
      // with single spaces. It then cuts the 1-based, inclusive range startPos..endPos out of that
      // text.
      StringBuilder fieldText = new StringBuilder();

      XmlNode parentNode = startNode;
      XmlNode retNode = null;

      while (retNode == null)
      {
        retNode = FindEndNode(fieldText, parentNode, endNode);
        if (retNode == null)
        {
          // When endNode is not inside the current subtree, climb to the nearest ancestor that has
          // a next sibling and continue from that sibling. If the document runs out first, the
          // loop ends with all the remaining text collected.
          while (parentNode.NextSibling == null && parentNode.ParentNode != null)
            parentNode = parentNode.ParentNode;
          parentNode = parentNode.NextSibling;
          if (parentNode == null)
            break;
        }
      }

      // FindEndNode stops before adding the end node's text, so that text is appended here once,
      // including all text beneath it.
      if (retNode != null)
      {
        string txt = GetNodeText(retNode);

        if (txt.Length > 0)
        {
          if (fieldText.Length > 0)
            fieldText.Append(' ');
          fieldText.Append(txt);
        }
      }

      string returnString = fieldText.ToString();

      // get the requested substring

      startPos--;

      // startPos has just been made 0-based, and a start beyond the text gives "". Example: for
      // "hello world" with startPos 3 and endPos 5, startPos becomes 2, len is 3, and the result
      // is "llo", characters 3 to 5. An endPos of Int32.MaxValue takes everything to the end, and
      // an end past the text is clipped.
      if (startPos < returnString.Length)
      {

        if (endPos == Int32.MaxValue)
          returnString = returnString.Substring(startPos);
        else
        {
          int len = endPos - startPos;
          if (startPos + len > returnString.Length)
            returnString = returnString.Substring(startPos);
          else
            returnString = returnString.Substring(startPos, len);
        }
      }
      else
        returnString = "";

      return returnString;
    }

    public static int GetNodeInt(XmlNode node)
    {
      // Missing or empty text is an error here. The two-argument overloads return the default in
      // these cases instead, but non-numeric text still throws in both.
      if (node == null || node.InnerText == null || node.InnerText == "")
        throw new Exception("Missing node text when expected integer value.");

      return Int32.Parse(node.InnerText);
    }

    public static int GetNodeInt(XmlNode node, int defaultValue)
    {
      int intValue = defaultValue;
      if (node != null && node.InnerText != null && node.InnerText != "")
        intValue = Int32.Parse(node.InnerText);
      return intValue;
    }

    public static long GetNodeLong(XmlNode node)
    {
      if (node == null || node.InnerText == null || node.InnerText == "")
        throw new Exception("Missing node text when expected integer value.");

      return Int64.Parse(node.InnerText);
    }

    public static long GetNodeLong(XmlNode node, long defaultValue)
    {
      long intValue = defaultValue;
      if (node != null && node.InnerText != null && node.InnerText != "")
        intValue = Int64.Parse(node.InnerText);
      return intValue;
    }

    public static string GetNodeValue(XmlNode node)
    {
      string result = XmlUtil.GetNodeValue(node, null);
      if (result == null)
        throw new Exception(RecordLinkingFramework.ProjectStrings.ExpectedValueNotFoundForTheGivenNode);
      return result;
    }

    public static string GetNodeValue(XmlNode node, string defaultValue)
    {
      if (node != null && node.InnerText != null && node.InnerText != "")
        return node.InnerText;
      else
        return defaultValue;
    }

    public static string GetNodeText(XmlNode node)
    {
      StringBuilder nodeText = new StringBuilder();

      // Attributes are read through Value. Other nodes gather every descendant-or-self text node,
      // trimmed and joined with single spaces.
      if (node.NodeType == XmlNodeType.Attribute)
        nodeText.Append(node.Value.Trim());
      else
      {
        XmlNodeList nodes = node.SelectNodes("descendant-or-self::text()");
        foreach (XmlNode textNode in nodes)
        {
          if (nodeText.Length > 0)
            nodeText.Append(' ');
          nodeText.Append(textNode.Value.Trim());
        }
      }
      return nodeText.ToString();
    }

    /// <summary>
    /// Search the xml beginning at currentNode looking for the endNode.
    /// The text of the nodes passed on the way is appended to fieldText; the endNode is returned when found.
    /// </summary>
    /// <param name="currentNode"></param>
    /// <param name="endNode"></param>
    /// <returns></returns>
    private static XmlNode FindEndNode(StringBuilder fieldText, XmlNode currentNode, XmlNode endNode)
    {
      // Depth-first preorder search. A node equal to endNode is returned before its own text is
      // added; otherwise text nodes contribute their trimmed value and children are searched in
      // order. Returns null when endNode is not in this subtree.
      if (currentNode.Equals(endNode))
        return currentNode;

      if (currentNode.NodeType == XmlNodeType.Text)
      {
        string txt = currentNode.Value.Trim();

        if (fieldText.Length > 0)
          fieldText.Append(' ');
        fieldText.Append(txt);
      }

      XmlNodeList kids = currentNode.ChildNodes;

      foreach (XmlNode node in kids)
      {
        XmlNode retNode = FindEndNode(fieldText, node, endNode);
        if (retNode != null)
          return retNode;
      }
      return null;
    }

    public static string XHTML_NS = "http://www.w3.org/1999/xhtml";
    public static string XHTML_PRE = "x";

    /// <summary>
    /// UTF-8 encoding that does not emit a byte order mark.
    /// </summary> 
    public static Encoding Encoder = new UTF8Encoding(false);

	}

}
