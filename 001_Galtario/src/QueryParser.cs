using System.Collections.Generic;

class QueryParser
{
    /// <summary>
    /// Binding strength per operator, compared case-insensitively by GetPrecedence; higher binds
    /// tighter. Operators not listed get 0, the same as values and functions.
    /// </summary>
    static readonly Dictionary<string, int> _precedences = new Dictionary<string, int>
    {
        { "not", 15 },
        { "-", 15 },
        { "mul", 14 },
        { "div", 14 },
        { "mod", 14 },
        { "add", 13 },
        { "sub", 13 },
        { "lt", 11 },
        { "le", 11 },
        { "gt", 11 },
        { "ge", 11 },
        { "eq", 10 },
        { "ne", 10 },
        { "has", 10 },
        { "and", 6 },
        { "or", 5 },
    };
    internal QueryParser(string text)
    {
        init(text, false);
    }
    internal QueryParser(string text, bool search)
    {
        init(text, search);
    }

    /// <summary>
    /// A "$filter=" or "$search=" prefix selects the parser whatever search says; without a prefix, a
    /// true search chooses search over filter. Null or empty input leaves Root null and HasErrors false.
    /// </summary>
    private void init (string text, bool search)
    {
        if (string.IsNullOrEmpty(text)) return;

        if (text.StartsWith("$filter=", System.StringComparison.OrdinalIgnoreCase))
        {
            parseFilter(text.Substring("$filter=".Length));
        }
        else if (text.StartsWith("$search=", System.StringComparison.OrdinalIgnoreCase))
        {
            parseSearch(text.Substring("$search=".Length));
            return;
        } else if (search)
        {
            parseSearch(text);
        } else
        {
            parseFilter(text);
        }
    }

    private void parseFilter(string text)
    {
        JsonTokenizer tokenizer;
        global::QueryNode root = null;
        global::QueryNode child = null;

        if (string.IsNullOrEmpty(text)) return;
        // A filter that is exactly the word "null", compared case-sensitively, is treated like no
        // filter at all.
        if (string.Equals(text, "null", System.StringComparison.Ordinal)) return;

        // convert the input string into a tree of nodes
        tokenizer = new JsonTokenizer(text);

        while (tokenizer.ReadToken())
        {
            child = new global::QueryNode { DataType = tokenizer.Kind, Value = tokenizer.Text };

            switch (child.DataType)
            {
                case JsonTokenKind.Whitespace:
                    string function = child.Value as string;

                    // Only lower-case "not" is read as unary here, while the search parser only
                    // matches upper-case "NOT"; precedence lookup itself ignores case.
                    if (function != null && string.Equals(function, "not", System.StringComparison.Ordinal))
                    {
                        add(ref root, child, FormulaTokenKind.UnaryOperator);
                    } else if (root != null && (root.NodeType == FormulaTokenKind.Value || root.NodeType == FormulaTokenKind.Function))
                    {
                        // a word following a complete operand is an operator
                        add(ref root, child, FormulaTokenKind.BinaryOperator);
                    } else
                    {
                        add(ref root, child, FormulaTokenKind.Value);
                    }
                    break;
                case JsonTokenKind.Comma:
                    // this is part of a list
                    add(ref root, child, FormulaTokenKind.Value);
                    break;
                case JsonTokenKind.OpenRound:
                    // this is the start of a group or a function
                    add(ref root, child, FormulaTokenKind.OpenFunction);
                    break;
                case JsonTokenKind.CloseRound:
                    // this is the end of a group or function, so walk back up to its start
                    add(ref root, child, FormulaTokenKind.Value);
                    // Climbs to the nearest open group or function, or stops at the top of the
                    // tree, and marks it complete so later tokens treat it as a finished operand.
                    while (root.NodeType != FormulaTokenKind.OpenFunction && root.Parent != null)
                    {
                        root = root.Parent;
                    }
                    root.NodeType = FormulaTokenKind.Function;
                    break;
                case JsonTokenKind.OpenCurly:
                    // this is the start of a collection
                    add(ref root, child, FormulaTokenKind.Value);
                    // The object's contents are consumed straight from the tokenizer, so those
                    // tokens never become tree nodes; the node's Value becomes a list of named
                    // entries instead of the brace text.
                    child.Value = readObject(tokenizer);
                    break;
                case JsonTokenKind.OpenSquare:
                    // this is the start of an anonymous collection
                    add(ref root, child, FormulaTokenKind.Value);
                    child.Value = readArray(tokenizer);
                    break;
                case JsonTokenKind.Colon:
                    add(ref root, child, FormulaTokenKind.Value);
                    break;
                default:
                    add(ref root, child, FormulaTokenKind.Error);
                    break;
            }

            // add can turn a node into an error after the switch has run, for example a third
            // child under a full operator, so the node's type is checked rather than the branch
            // taken.
            if (child.NodeType == FormulaTokenKind.Error)
            {
                this.HasErrors = true;
            }
        }

        if (root == null) return;

        // the top of the tree could be an operator, a function, or a value
        while (root.Parent != null)
        {
            root = root.Parent;
        }

        this.Root = root;
    }

    private void parseSearch(string text)
    {
        global::QueryNode root = null;
        global::QueryNode child = null;

        // convert the input string into an object tree

        JsonTokenizer tokenizer = new JsonTokenizer(text);
        while (tokenizer.ReadToken())
        {
            child = new global::QueryNode { DataType = tokenizer.Kind, Value = tokenizer.Text };

            switch (child.DataType)
            {
                case JsonTokenKind.Whitespace:
                    string function = (string)child.Value;
                    // Only the upper-case words NOT, AND and OR are operators in search; any other
                    // word, lower-case "and" included, is a search term.
                    if (function == "NOT")
                    {
                        add(ref root, child, FormulaTokenKind.UnaryOperator);
                    } else if (function == "AND" || function == "OR")
                    {
                        add(ref root, child, FormulaTokenKind.BinaryOperator);
                    } else
                    {
                        if (root != null && (root.NodeType == FormulaTokenKind.Value || root.NodeType == FormulaTokenKind.Function))
                        {
                            // adjacent terms are joined with an implicit AND
                            add(ref root, new global::QueryNode { DataType = tokenizer.Kind, Value = "AND" }, FormulaTokenKind.BinaryOperator);
                        }
                        add(ref root, child, FormulaTokenKind.Value);
                    }
                    break;
                case JsonTokenKind.OpenRound:
                    add(ref root, child, FormulaTokenKind.OpenFunction);
                    break;
                case JsonTokenKind.CloseRound:
                    add(ref root, child, FormulaTokenKind.Value);
                    while (root.NodeType != FormulaTokenKind.OpenFunction && root.Parent != null)
                    {
                        root = root.Parent;
                    }
                    root.NodeType = FormulaTokenKind.Function;
                    break;
                default:
                    add(ref root, child, FormulaTokenKind.Error);
                    break;
            }

            if (child.NodeType == FormulaTokenKind.Error)
            {
                this.HasErrors = true;
            }
        }

        if (root == null) return;

        // the top of the tree could be an operator, a function, or a value
        while (root.Parent != null)
        {
            root = root.Parent;
        }

        this.Root = root;
    }
 

    /// <summary>
    /// Attaches node to the tree at the cursor and moves the cursor to it. The first node is the root, a
    /// lone top-level value becomes node's child, and otherwise precedence decides whether node goes
    /// under the current operator or above it.
    /// </summary>
    static void add(ref global::QueryNode cursor, global::QueryNode node, FormulaTokenKind newType)
    {
        global::QueryNode current;

        node.NodeType = newType;

        if (cursor == null)
        {
            cursor = node;
            return;
        }

        // Example: for "a eq 1" the operator "eq" arrives while "a" is the lone root value, so
        // "eq" takes "a" as its first child.
        if (cursor.Parent == null && cursor.NodeType == FormulaTokenKind.Value)
        {
            // a lone value becomes the operand of the new node
            swapOut(cursor, node);
            cursor = node;
            return;
        }

        if (add(ref cursor, node))
        {
            return;
        }

        if (cursor.Parent != null && cursor.NodeType == FormulaTokenKind.Value)
        {
            current = cursor.Parent;
        } else
        {
            current = cursor;
        }

        // the node with the lower precedence ends up higher in the tree; of two operators with
        // the same precedence the earlier one ends up lower, so they group from the left
        if (GetPrecedence(current) < GetPrecedence(node) || GetPrecedence(current) == 0)
        {
            swapOut(cursor, node);
        } else
        {
            swapOut(current, node);
        }

        cursor = node;
    }
    /// <summary>
    /// Puts node where existing was in the tree and makes existing a child of node; existing is
    /// re-linked under node's new parent only if it had one.
    /// </summary>
    static void swapOut(global::QueryNode existing, global::QueryNode node)
    {
        node.Parent = existing.Parent;
        existing.Parent = node;
        node.Children.Add(existing);

        if (node.Parent != null)
        {
            node.Parent.Children.Remove(existing);
            node.Parent.Children.Add(node);
        }
    }

    /// <summary>
    /// Tries to attach node directly below or beside the cursor. It returns false when precedence
    /// has to decide placement, and it sets node's parent without moving the cursor node in the tree.
    /// </summary>
    static bool add(ref global::QueryNode cursor, global::QueryNode node)
    {
        FormulaTokenKind type = cursor.NodeType;
        if (type == FormulaTokenKind.Value)
        {
            if (cursor.Parent == null) return false;
            if (cursor.Parent.NodeType == FormulaTokenKind.UnaryOperator) return false;
            if (cursor.DataType == JsonTokenKind.Whitespace) return false;

            node.Parent = cursor.Parent;
        } else if (type == FormulaTokenKind.UnaryOperator)
        {
            node.Parent = cursor;

            // An operator already holding two children cannot take another; the extra node is kept
            // in the tree but marked as an error.
            if (cursor.Children.Count == 2)
            {
                node.NodeType = FormulaTokenKind.Error;
            }
        } else if (type == FormulaTokenKind.BinaryOperator)
        {
            node.Parent = cursor;

            if (cursor.Children.Count == 2)
            {
                node.NodeType = FormulaTokenKind.Error;
            }
        }
        else if (type == FormulaTokenKind.Function)
        {
            return false;
        }
        else if (type == FormulaTokenKind.Error)
        {
            node.NodeType = FormulaTokenKind.Error;
            node.Parent = cursor;
        }
        else if (type == FormulaTokenKind.OpenFunction)
        {
            // An open bracket, of a function or of a group, keeps new nodes as its children.
            node.Parent = cursor;
        } else
        {
            cursor = node;
            return true;
        }

        node.Parent.Children.Add(node);
        cursor = node;
        return true;
    }

    /// <summary>
    /// Reads name/value pairs up to the matching close brace and returns early there. At end of
    /// input it returns whatever it has collected. A value token seen before any colon indexes an
    /// empty list and throws.
    /// </summary>
    System.Collections.Generic.IList<ObjectMember> readObject(JsonTokenizer tokenizer)
    {
        var members = new List<ObjectMember>();
        while (tokenizer.ReadToken())
        {
            switch (tokenizer.Kind)
            {
                case JsonTokenKind.Colon:
                    members.Add(new ObjectMember { Name = tokenizer.Text });
                    break;
                case JsonTokenKind.OpenCurly:
                    members[members.Count - 1].Value = readObject(tokenizer);
                    break;
                case JsonTokenKind.CloseCurly:
                    // No text comes before the brace of an empty object or after a nested value.
                    if (tokenizer.Text.Length > 0) members[members.Count - 1].Value = tokenizer.Text;
                    return members;
                case JsonTokenKind.Comma:
                    if (tokenizer.Text.Length > 0) members[members.Count - 1].Value = tokenizer.Text;
                    break;
                case JsonTokenKind.OpenSquare:
                    members[members.Count - 1].Value = readArray(tokenizer);
                    break;
            }
        }

        return members;
    }

    /// <summary>
    /// Reads array items up to the matching close square bracket, descending into nested arrays and
    /// objects. The closing bracket's token text is appended as the last item.
    /// </summary>
    System.Collections.Generic.IList<object> readArray(JsonTokenizer tokenizer)
    {
        var items = new List<object>();
        while (tokenizer.ReadToken())
        {
            switch (tokenizer.Kind)
            {
                case JsonTokenKind.OpenCurly:
                    items.Add(readObject(tokenizer));
                    break;
                case JsonTokenKind.CloseSquare:
                    items.Add(tokenizer.Text);
                    return items;
                case JsonTokenKind.Comma:
                    items.Add(tokenizer.Text);
                    break;
                case JsonTokenKind.OpenSquare:
                    items.Add(readArray(tokenizer));
                    break;
            }
        }
        return items;
    }

    private class ObjectMember
    {
        string _name;
        object _value;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public object Value
        {
            get
            {
                return _value;
            }

            set
            {
                _value = value;
            }
        }
    }

    private static int GetPrecedence(global::QueryNode x)
    {
        switch (x.NodeType)
        {
            case FormulaTokenKind.UnaryOperator:
            case FormulaTokenKind.BinaryOperator:
                return GetPrecedence((string)x.Value);
            default:
                return 0;
        }
    }

    private static int GetPrecedence(string name)
    {
        int precedence;
        if (_precedences.TryGetValue(name.ToLowerInvariant(), out precedence))
        {
            return precedence;
        }

        return 0;
    }

    internal global::QueryNode Root
    {
        get
        {
            return _root;
        }
        private set
        {
            _root = value;
        }
    }

    internal bool HasErrors
    {
        get
        {
            return _hasErrors;
        }
        private set
        {
            _hasErrors = value;
        }
    }
    private global::QueryNode _root;
    private bool _hasErrors;
}
