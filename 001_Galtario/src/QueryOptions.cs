/*
 * Splits a request path into '/'-separated segments and a query string of key/value pairs, filling
 * typed properties for dollar-prefixed system options and a dictionary for any other key. The Uri
 * constructor cuts the base path off the front, and Parse then strips one leading slash,
 * unescapes, and splits at the first '?'. ParsePath adds segments, ParseQuery splits on '&' and
 * '=', and ParseQueryOption claims every '$' key. Problems never throw; they set HasError and
 * parsing carries on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public class QueryOptions
    {
        /// <summary>
        /// Only ever set to true, never reset, so it records whether any part of the query was
        /// empty, malformed or unsupported.
        /// </summary>
        public Boolean HasError
        {
            get;
            private set;
        }

        public List<String> PathSegments
        {
            get { return pathSegments; }
        }

        public Dictionary<String, String> CustomParameters
        {
            get { return customParameters; }
        }

        /// <summary>
        /// Empty segments are kept: "a//b" gives "a", "", "b", and an empty path with no '?' gives
        /// one empty segment.
        /// </summary>
        private readonly List<String> pathSegments = new List<String>();
        /// <summary>
        /// Keys match case-insensitively, so a later "Name=2" overwrites an earlier "name=1".
        /// </summary>
        private readonly Dictionary<String, String> customParameters = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        public Int64? SkipCount
        {
            get;
            set;
        }

        public Int64? LevelsDepth
        {
            get;
            set;
        }

        public Int64? Id
        {
            get;
            set;
        }

        public Boolean? IncludeCount
        {
            get;
            set;
        }

        public Int32? TopCount
        {
            get;
            set;
        }

        public String Filter
        {
            get;
            set;
        }

        public String OrderBy
        {
            get;
            set;
        }

        public String Search
        {
            get;
            set;
        }

        public String Select
        {
            get;
            set;
        }

        public String Expand
        {
            get;
            set;
        }

        /// <summary>
        /// Constructs a query from a uri, removing a given path from the uri.
        /// </summary>
        /// <param name="uri"> The uri to parse as a query.</param>
        /// <param name="relativePath">The relative path to remove from the uri.</param>
        public QueryOptions(Uri uri, Uri relativePath)
        {
            // With either argument null, every property keeps its default and HasError stays
            // false.
            if (uri == null)
            {
                return;
            }
            if (relativePath == null)
            {
                return;
            }
            String fullPath = uri.PathAndQuery;
            String basePath = relativePath.PathAndQuery;
            // Only the lengths are compared, not whether basePath is a prefix: fullPath
            // "/api/items?$top=5" with basePath "/api/" leaves "items?$top=5".
            if (fullPath.Length < basePath.Length)
            {
                return;
            }
            String remainder = fullPath.Substring(basePath.Length);
            Parse(remainder);
        }
        /// <summary>
        /// Constructs a query from a string.
        /// </summary>
        /// <param name="path"> the path to create the query from</param>
        public QueryOptions(String path)
        {
            Parse(path);
        }
        private void Parse(String path)
        {
            if (path.StartsWith("/", StringComparison.Ordinal))
            {
                path = path.Substring(1);
            }
            // Unescaping happens before any splitting, so %3F, %26, %3D and %2F in the input act
            // as '?', '&', '=' and '/' delimiters.
            path = Uri.UnescapeDataString(path);
            Int32 index = path.IndexOf('?');
            if (index < 0)
            {
                ParsePath(path);
                return;
            }
            // A leading '?' means no path, so no segment is added, unlike an empty path without
            // '?'.
            if (index == 0)
            {
                ParseQuery(path.Substring(1));
                return;
            }
            // Only the first '?' splits; any later '?' stays inside the query text.
            ParsePath(path.Substring(0, index));
            ParseQuery(path.Substring(index + 1));
        }
        private void ParsePath(String path)
        {
            String[] segments = path.Split('/');
            PathSegments.AddRange(segments);
        }
        private void ParseQuery(String query)
        {
            // An empty query or a trailing '&' yields an empty part, which sets HasError below.
            String[] parts = query.Split('&');
            for (Int32 i = 0; i < parts.Length; i++)
            {
                String part = parts[i];
                // Only the first '=' splits, so "$filter=a=b" gives the value "a=b".
                String[] pair = part.Split('=', 2);
                if (String.IsNullOrEmpty(pair[0]))
                {
                    HasError = true;
                    continue;
                }
                // "key" alone gives a null value, while "key=" gives an empty string.
                String value = pair.Length == 1 ? null : pair[1];
                if (!ParseQueryOption(pair[0], value))
                {
                    CustomParameters[pair[0]] = value;
                }
            }
        }
        private Boolean ParseQueryOption(String key, String value)
        {
            if (String.IsNullOrEmpty(key))
            {
                return false;
            }
            // Every '$' key returns true below, so unknown '$' keys never reach CustomParameters;
            // they set HasError instead.
            if (!key.StartsWith("$"))
            {
                return false;
            }
            Int64? number;
            // "$TOP" and "$top" are handled alike.
            String lowerKey = key.ToLowerInvariant();
            switch (lowerKey)
            {
                case "$filter":
                    // Since Parse already unescaped the path, a literal "%20" here can only come
                    // from input such as "%2520".
                    Filter = value?.Replace("%20", " ");
                    break;
                // Accepted and ignored without setting HasError.
                case "$format":
                    break;
                // Recognized but rejected, as "$id" is further down.
                case "$inlinecount":
                    HasError = true;
                    break;
                case "$select":
                    Select = value;
                    break;
                case "$orderby":
                    OrderBy = value;
                    break;
                case "$levels":
                    // A missing value reaches TryParseInt64 as null, fails, and marks an error.
                    if (!TryParseInt64(value, out number))
                    {
                        HasError = true;
                    }
                    else
                    {
                        LevelsDepth = number;
                    }
                    break;
                case "$count":
                    // "$count", "$count=" and "$count=TRUE" all set true; "$count=false" is an
                    // error rather than a false value.
                    if (String.IsNullOrEmpty(value) || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        IncludeCount = true;
                    }
                    else
                    {
                        HasError = true;
                    }
                    break;
                // A numeric skip token is stored in Id.
                case "$skiptoken":
                    if (TryParseInt64(value, out number))
                    {
                        Id = number;
                    }
                    else
                    {
                        HasError = true;
                    }
                    break;
                case "$top":
                    // The range check keeps Convert.ToInt32 from overflowing: "$top=3000000000" is
                    // an error, while "$top=-1" is accepted.
                    if (!TryParseInt64(value, out number) || number < Int32.MinValue || number > Int32.MaxValue)
                    {
                        HasError = true;
                    }
                    else
                    {
                        TopCount = Convert.ToInt32(number.Value);
                    }
                    break;
                case "$search":
                    Search = value;
                    break;
                case "$expand":
                    Expand = value;
                    break;
                case "$id":
                    HasError = true;
                    break;
                case "$skip":
                    if (!TryParseInt64(value, out number))
                    {
                        HasError = true;
                    }
                    else
                    {
                        SkipCount = number;
                    }
                    break;
                default:
                    HasError = true;
                    break;
            }
            return true;
        }
        /// <summary>
        /// NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
        /// point or thousands separators; null text returns false with result null.
        /// </summary>
        private static Boolean TryParseInt64(String text, out Int64? result)
        {
            result = null;
            Int64 parsed;
            if (Int64.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                result = parsed;
                return true;
            }
            return false;
        }
    }
