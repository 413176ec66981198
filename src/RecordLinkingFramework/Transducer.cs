/*
 * Turns a name into a ladder of up to six phonetic keys, each coarser than the one before, so that
 * spellings which sound alike end up with the same key at some level. Transduce and
 * Transduce_Optimized run the same stages in the same order: uppercase and convert to ASCII, drop
 * spaces, apply the rule passes, and store a snapshot after each stage, returning once level
 * entries are filled. Transduce replaces its array with a trimmed copy after each space or
 * double-letter removal, so the array's Length is the logical length. Transduce_Optimized keeps
 * one buffer and carries the count returned by the in-place helpers instead. Each stage reads the
 * characters the previous one left, so reordering passes changes every later key.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RecordLinkingFramework
{
    /// <summary>
    /// Holds no per-instance data; the two public static methods are the entry points, and the
    /// private helpers only compact character buffers for them.
    /// </summary>
    internal class Transducer
    {
        /// <summary>
        /// There is nothing to initialise, because every member the key builders use is static.
        /// </summary>
        public Transducer() { }

        /// <summary>
        /// Builds the keys with helpers that return fresh arrays. level sets both the array size
        /// and the stage after which it returns: 1 gives only the base key, 6 (All) gives every
        /// stage, and larger values leave the extra entries empty. With level 0 the first store
        /// into strArray[0] throws, and origString must not be null because ToUpper is called on
        /// it. THOMPSON, traced through, yields THOMPSN, TOMSN, DOMSM, DOMSM, DMCM and DMCM.
        /// </summary>
        public static string[] Transduce(string origString, int level)
        {

            // One slot per requested stage; slots past the sixth are never written.
            string[] strArray = new string[level];

            // Initialize strArray with empty string
            for (int i = 0; i < strArray.Length; i++)
            {
                // Slots not reached because of an early return, or lying beyond index 5, come back
                // as empty strings rather than null.
                strArray[i] = "";
            }

            Encoding ascii = Encoding.ASCII;
            Encoding unicode = Encoding.Unicode;

            byte[] unicodeBytes = unicode.GetBytes(origString.ToUpper());
            // The default replacement fallback of Encoding.ASCII turns each character outside
            // ASCII, such as an accented capital, into '?'. No rule below matches '?', so it is
            // carried unchanged into every key.
            byte[] asciiBytes = Encoding.Convert(unicode, ascii, unicodeBytes);

            // Decoding the ASCII bytes back gives a mutable char buffer that the rule passes below
            // edit in place.
            char[] asciiChars = new char[ascii.GetCharCount(asciiBytes, 0, asciiBytes.Length)];
            ascii.GetChars(asciiBytes, 0, asciiBytes.Length, asciiChars, 0);

            // Remove spaces
            asciiChars = RemoveSpaces(asciiChars, asciiChars.Length);

            int length = asciiChars.Length;
            // orig_length keeps the length of the uppercased, spaceless input. It is read only by
            // the RUM exception in the fourth stage, so later shrinking of length does not affect
            // that test.
            int orig_length = length;

            // Replace C with S if C is followed by E, I, or Y
            for (int i = 0; i < length - 1; i++)
            {
                if (asciiChars[i] == 'C')
                {
                    if (asciiChars[i + 1] == 'E' || asciiChars[i + 1] == 'I' || asciiChars[i + 1] == 'Y')
                    {
                        asciiChars[i] = 'S';
                    }
                }
            }

            // Replace E, I, and Y with A
            for (int i = 0; i < length; i++)
            {
                // Folding these vowels into A gives names that differ only in them the same key;
                // SMYTH and SMITH both become SMATH.
                if (asciiChars[i] == 'E' || asciiChars[i] == 'I' || asciiChars[i] == 'Y')
                {
                    asciiChars[i] = 'A';
                }
            }

            // Remove H's at the start of the string
            int k = 0;
            // k is the write index and i the read index. At the first non-H the inner while copies
            // the rest leftward and sets length, so HUGH becomes UGH. If every character is H, no
            // non-H is found and length is left as it was.
            for (int i = 0; i < length; i++)
            {
                if (asciiChars[i] != 'H')
                {
                    while (i < length)
                    {
                        asciiChars[k] = asciiChars[i];
                        k++;
                        i++;
                    }

                    length = k;
                    break;
                }
            }

            // Remove H at the end of the string if preceded by A, O, or U
            if (length >= 2)
            {
                // Lowering length is what removes the H; the blank written into its slot lies
                // outside the counted range. NOAH becomes NOA, while UGH keeps its H because G
                // precedes it.
                if (asciiChars[length - 1] == 'H')
                {
                    if (asciiChars[length - 2] == 'A' ||
                        asciiChars[length - 2] == 'O' ||
                        asciiChars[length - 2] == 'U')
                    {
                        asciiChars[length - 1] = ' ';
                        length--;
                    }
                }
            }

            // Remove A, O, U, or Y between S and a trailing N
            if (length >= 3)
            {
                // Looks at the last three counted characters. The N is copied over the vowel and
                // length shrinks by one, so JOHNSON ends here as JOHNSN.
                if (asciiChars[length - 1] == 'N' && asciiChars[length - 3] == 'S')
                {
                    if (asciiChars[length - 2] == 'A' || asciiChars[length - 2] == 'O' ||
                        asciiChars[length - 2] == 'U' || asciiChars[length - 2] == 'Y')
                    {
                        asciiChars[length - 2] = 'N';
                        length--;
                        asciiChars[length] = ' ';
                    }
                }
            }

            // Remove the A of a leading MAC
            if (length >= 3)
            {
                // Copies every character from index 2 one place left, over the A, so MACDONALD
                // becomes MCDONALD and a bare MAC becomes MC.
                if (asciiChars[0] == 'M' && asciiChars[1] == 'A' && asciiChars[2] == 'C')
                {
                    int j = 1;
                    for (int i = 2; i < length; i++)
                    {
                        asciiChars[j] = asciiChars[i];
                        j++;
                    }

                    length--;
                }
            }

            // Remove double letters, they may be created by the steps above
            asciiChars = RemoveDoubleLetters(asciiChars, length);
            // RemoveDoubleLetters returns a new array trimmed to the kept count, so from here on
            // the array's own Length is the logical length.
            length = asciiChars.Length;

            // -------------Result----------------
            strArray[0] = new string(asciiChars, 0, length);

            // The base key is stored before later stages edit the buffer; returning here leaves
            // the other slots empty.
            if (level == 1) { return strArray; };
            // ------------ End Result -------------

            // Initial letter combinations:
            
            if (length > 1)
            {
                // initial WR, GN, KN, TS drop first letter

                if (asciiChars[0] == 'W' && asciiChars[1] == 'R')
                {
                    // Blanking only marks the letter; the block below removes it by shifting, so
                    // KNAGHT, the base key of KNIGHT, becomes NAGHT.
                    asciiChars[0] = ' ';
                }
                else if ((asciiChars[0] == 'G' || asciiChars[0] == 'K') && asciiChars[1] == 'N')
                {
                    asciiChars[0] = ' ';
                }
                else if (asciiChars[0] == 'T' && asciiChars[1] == 'S')
                {
                    asciiChars[0] = ' ';
                }

                // A blank can be at index 0 only if one of the three tests above put it there,
                // because spaces were removed at the start and every later blank was written
                // outside the counted range.
                if (asciiChars[0] == ' ') // Remove leading spaces
                {
                    k = 0; 
                    // Shifts the rest one place left; k ends as length - 1.
                    for (int i = 1; i < length; i++)
                    {
                        asciiChars[k] = asciiChars[i];
                        k++;
                    }

                    length = k;
                }
                
            }

            // Replace J with A if not preceded by A, O, U, or Y
            for (int i = 1; i < length; i++)
            {
                // Starts at index 1, so a leading J is kept, and a J that follows A, O, U or Y
                // also stays.
                if (asciiChars[i] == 'J' && asciiChars[i - 1] != 'A' && asciiChars[i - 1] != 'O' && 
                    asciiChars[i - 1] != 'U' && asciiChars[i - 1] != 'Y')
                {
                    asciiChars[i] = 'A';
                }
            }

            // Medial letter substitutions:
            string tempStr = new String(asciiChars, 0, length);

            // A key of one character or none skips every substitution and trimming step below and
            // goes straight to double-letter removal.
            if (tempStr.Length > 1)
            {
                // Each Replace rewrites every non-overlapping match, left to right, on the result
                // of the line before, so order matters: CHS and CKS become X before the shorter CH
                // and CK rules can take their first two letters. No replacement is longer than its
                // pattern, so tempStr still fits in asciiChars when it is copied back below.
                tempStr = tempStr.Replace("BH", "B");
                tempStr = tempStr.Replace("BP", "B");
                tempStr = tempStr.Replace("CQU", "K");
                tempStr = tempStr.Replace("CHS", "X");
                tempStr = tempStr.Replace("CKS", "X");
                tempStr = tempStr.Replace("CH", "K");
                tempStr = tempStr.Replace("CK", "K");
                tempStr = tempStr.Replace("DH", "D");
                tempStr = tempStr.Replace("DG", "D");
                tempStr = tempStr.Replace("DJ", "J");
                tempStr = tempStr.Replace("DT", "T");
                tempStr = tempStr.Replace("FH", "F");
                // GHT is handled here, before the later GH rule, so NAGHT from KNIGHT becomes NAT.
                tempStr = tempStr.Replace("GHT", "T");
                tempStr = tempStr.Replace("GK", "K");
                tempStr = tempStr.Replace("KS", "X");
                tempStr = tempStr.Replace("LH", "L");
                tempStr = tempStr.Replace("MH", "M");
                tempStr = tempStr.Replace("NH", "N");
                // The S is kept, so THOMPSN becomes THOMSN, and the TH rule then gives TOMSN.
                tempStr = tempStr.Replace("MPS", "MS");
                tempStr = tempStr.Replace("PB", "P");
                tempStr = tempStr.Replace("PH", "F");
                tempStr = tempStr.Replace("QU", "K");
                tempStr = tempStr.Replace("RH", "R");
                tempStr = tempStr.Replace("SCH", "SH");
                tempStr = tempStr.Replace("SC", "SK");
                tempStr = tempStr.Replace("SV", "SW");
                tempStr = tempStr.Replace("TCH", "K");
                tempStr = tempStr.Replace("TH", "T");

                // Removed trailing "S" or "Z"
                if (tempStr.EndsWith("S") || tempStr.EndsWith("Z"))
                {
                    // Copying one character fewer both drops the final S or Z and refills the
                    // front of asciiChars with the substituted text. THOMAS, which the TH rule
                    // turned into TOMAS, is copied back as TOMA.
                    tempStr.CopyTo(0, asciiChars, 0, tempStr.Length - 1);
                    length = tempStr.Length - 1; 
                }
                else
                {
                    tempStr.CopyTo(0, asciiChars, 0, tempStr.Length);
                    length = tempStr.Length;
                }

                // Remove trailing A, E, I, O, U, W, Y
                for (int i = length - 1; i >= 0; i--)
                {
                    // Scans backward to the last letter outside this set and cuts length just
                    // after it, so TOMA becomes TOM and DRAW becomes DR. If every counted letter
                    // is in the set, the loop never breaks and length is unchanged.
                    if (asciiChars[i] != 'A' && asciiChars[i] != 'E' && asciiChars[i] != 'I' && asciiChars[i] != 'O'
                          && asciiChars[i] != 'U' && asciiChars[i] != 'W' && asciiChars[i] != 'Y')
                    {
                        length = i + 1;
                        break;
                    }
                }

                // Rebuild the string without the removed trailing chars
                tempStr = new String(asciiChars, 0, length);

                // Transformations
                tempStr = tempStr.Replace("AUGH", "A");
                tempStr = tempStr.Replace("AGH", "A");
                tempStr = tempStr.Replace("AH", "A");
                tempStr = tempStr.Replace("AO", "A");
                tempStr = tempStr.Replace("AW", "A");
                // AU runs only after AUGH and AGH. Otherwise AUGH would become OGH and then OG
                // through the GH rule instead of A.
                tempStr = tempStr.Replace("AU", "O");
                // OUGH has to be matched before GH and OU, which would otherwise also reduce it to
                // OG.
                tempStr = tempStr.Replace("OUGH", "O");
                tempStr = tempStr.Replace("GH", "G");
                tempStr = tempStr.Replace("OW", "O");
                tempStr = tempStr.Replace("OA", "O");
                tempStr = tempStr.Replace("OO", "O");
                tempStr = tempStr.Replace("OE", "O");
                tempStr = tempStr.Replace("OI", "O");
                tempStr = tempStr.Replace("OU", "O");
                tempStr = tempStr.Replace("UA", "A");
                tempStr = tempStr.Replace("UO", "O");
                tempStr = tempStr.Replace("UH", "U");
                tempStr = tempStr.Replace("UW", "U");

                // Medial W followed by A, O, or U is removed
                int posW = tempStr.IndexOf('W');
                // Only the first W in the string is examined. It is dropped when it is neither
                // first nor last and is followed by A, O or U, so ADWARD, the base key of EDWARD,
                // becomes ADARD.
                if (posW > 0 && posW < tempStr.Length - 1)
                {
                    if (tempStr[posW + 1] == 'A' || tempStr[posW + 1] == 'O' || tempStr[posW + 1] == 'U')
                    {
                        tempStr = tempStr.Substring(0, posW) + tempStr.Substring(posW + 1, tempStr.Length - posW - 1);
                    }
                }

                // Leading O not followed by A, O, U, or W is removed
                if (tempStr[0] == 'O' && tempStr.Length > 1 && tempStr[1] != 'A' && tempStr[1] != 'O' && tempStr[1] != 'U' && tempStr[1] != 'W')
                {
                    // A leading O before any letter other than A, O, U or W is dropped, so OSBORN
                    // becomes SBORN.
                    tempStr = tempStr.Substring(1, tempStr.Length - 1);
                }
            }
            
            // Remove double letters, they may be created by the steps above
            tempStr.CopyTo(0, asciiChars, 0, tempStr.Length);
            // tempStr is copied back first because RemoveDoubleLetters reads the char buffer; the
            // array it returns is exactly as long as the second key.
            asciiChars = RemoveDoubleLetters(asciiChars, tempStr.Length);

            // ----------------- Result -------------
            strArray[1] = new string(asciiChars, 0, asciiChars.Length);

            // A level of 2 ends after the second key.
            if (level == 2) { return strArray; };
            // ------------- End Result ------------

            // Letter renaming:
            // Z becomes S
            // C becomes K
            // G becomes J
            // X becomes K
            // P, F, or V become B
            // T becomes D
            // N becomes M
            // H or W are space
            for (int i = 0; i < asciiChars.Length; i++)
            {
                // Each character goes through a single else-if chain once, so a letter produced by
                // one branch, such as the K made from C, is not renamed again in the same pass.
                // Vowels and the letters not listed pass through unchanged.
                if (asciiChars[i] == 'Z')
                {
                    asciiChars[i] = 'S';
                }
                else if (asciiChars[i] == 'C')
                {
                    asciiChars[i] = 'K';
                }
                else if (asciiChars[i] == 'G')
                {
                    asciiChars[i] = 'J';
                }
                else if (asciiChars[i] == 'G' || asciiChars[i] == 'X')
                {
                    asciiChars[i] = 'K';
                }
                else if (asciiChars[i] == 'F' || asciiChars[i] == 'P' || asciiChars[i] == 'V')
                {
                    asciiChars[i] = 'B';
                }
                else if (asciiChars[i] == 'T')
                {
                    asciiChars[i] = 'D';
                }
                else if (asciiChars[i] == 'N')
                {
                    asciiChars[i] = 'M';
                }
                else if (asciiChars[i] == 'H' || asciiChars[i] == 'W')
                {
                    // The blanks put in place of H and W are removed by the RemoveSpaces call
                    // below, which also shrinks the array.
                    asciiChars[i] = ' ';
                }
            }

            // Remove Space
            asciiChars = RemoveSpaces(asciiChars, asciiChars.Length);

            // Remove double letters, they may be created by the steps above
            asciiChars = RemoveDoubleLetters(asciiChars, asciiChars.Length);
            // ------------- Result -------------
            strArray[2] = new string(asciiChars, 0, asciiChars.Length);
            // The third key holds the renamed consonants with runs collapsed.
            if (level == 3) { return strArray; }
            // -------------- End Result ---------

            // Medial A becomes space, medial U becomes O
            for (int i = 1; i < asciiChars.Length; i++)
            {
                // i starts at 1, so the first letter of the key is kept even when it is A or U.
                if (asciiChars[i] == 'A')
                {
                    asciiChars[i] = ' ';
                }
                else if (asciiChars[i] == 'U')
                {
                    // The U is dropped instead of becoming O only when the spaceless input was
                    // longer than four characters and the U is second to last, between R and M. A
                    // third key KRUM from such an input becomes KRM, while a shorter input gives
                    // KROM.
                    if ((orig_length > 4) && (i > 0) && ((i + 1) == (asciiChars.Length - 1)) && (asciiChars[i - 1] == 'R') &&
                    (asciiChars[i + 1] == 'M'))
                    { asciiChars[i] = ' '; }
                    else { asciiChars[i] = 'O'; }
                }

            }

            // Remove Space
            asciiChars = RemoveSpaces(asciiChars, asciiChars.Length);

            // Remove double letters, they may be created by the steps above
            asciiChars = RemoveDoubleLetters(asciiChars, asciiChars.Length);

            // ------------- Result ------------
            strArray[3] = new string(asciiChars, 0, asciiChars.Length);

            // The fourth key is stored before the vowel removal that follows.
            if (level == 4) { return strArray; }

            // ------------- End Result --------

            // Medial A, E, I, O, U become space
            for (int i = 1; i < asciiChars.Length; i++)
            {
                // From index 1 on every vowel is blanked, leaving the first letter and the
                // consonants; after the spaces go, DOMSM becomes DMSM.
                if (asciiChars[i] == 'A' || asciiChars[i] == 'E' || asciiChars[i] == 'I' || asciiChars[i] == 'O' || asciiChars[i] == 'U')
                {
                    asciiChars[i] = ' ';
                }

            }

            // Remove Space
            asciiChars = RemoveSpaces(asciiChars, asciiChars.Length);

            // F, P, and V become B. T becomes D. N becomes M.
            // G, J, K, Q, S, X, and Z become C
            for (int i = 0; i < asciiChars.Length; i++)
            {
                // No double-letter pass runs before the fifth key is stored, so neighbouring
                // letters that map to the same class stay doubled in it: a fourth key BSK gives
                // BCC here.
                if (asciiChars[i] == 'F' || asciiChars[i] == 'P' || asciiChars[i] == 'V')
                {
                    asciiChars[i] = 'B';
                }
                else if (asciiChars[i] == 'G' || asciiChars[i] == 'J' || asciiChars[i] == 'K' ||
                    asciiChars[i] == 'Q' || asciiChars[i] == 'S' || asciiChars[i] == 'X' || asciiChars[i] == 'Z')
                {
                    asciiChars[i] = 'C';
                }
                else if (asciiChars[i] == 'T')
                {
                    asciiChars[i] = 'D';
                }
                else if (asciiChars[i] == 'N')
                {
                    asciiChars[i] = 'M';
                }
            }

            // -------------- Result -------------
            strArray[4] = new string(asciiChars, 0, asciiChars.Length);

            // A level of 5 ends here, with runs of the same class still doubled.
            if (level == 5) { return strArray; }
            //--------------------------------------

            // Remove double letters, they may be created by the steps above
            asciiChars = RemoveDoubleLetters(asciiChars, asciiChars.Length);

            // The sixth key is the fifth with runs collapsed, so BCC becomes BC while DMCM stays
            // DMCM.
            strArray[5] = new string(asciiChars, 0, asciiChars.Length);

            // Reached only when level is 6 or more; entries after index 5 stay empty strings.
            return strArray;
        }

        /// <summary>
        /// Runs the same stages as Transduce on a single buffer. The in-place helpers compact
        /// characters toward the front and return the new count, held first in length and later in
        /// l, and every loop and snapshot is bounded by that count instead of the array's Length.
        /// Characters past the count are leftovers from earlier steps, so any change here must keep
        /// using the returned counts. level and origString have the same requirements as in
        /// Transduce.
        /// </summary>
        public static string[] Transduce_Optimized(string origString, int level)
        {

            string[] strArray = new string[level];

            // Initialize strArray with empty string
            for (int i = 0; i < strArray.Length; i++)
            {
                strArray[i] = "";
            }

            Encoding ascii = Encoding.ASCII;
            Encoding unicode = Encoding.Unicode;

            byte[] unicodeBytes = unicode.GetBytes(origString.ToUpper());
            byte[] asciiBytes = Encoding.Convert(unicode, ascii, unicodeBytes);

            char[] asciiChars = new char[ascii.GetCharCount(asciiBytes, 0, asciiBytes.Length)];
            ascii.GetChars(asciiBytes, 0, asciiBytes.Length, asciiChars, 0);

            // Remove spaces
            int length = RemoveSpacesInplace(asciiChars, asciiChars.Length);
            // length counts the non-space characters at the front of asciiChars; the array itself
            // keeps the full input size for the whole method.
            int orig_length = length;

            // Replace C with S if C is followed by E, I, or Y
            for (int i = 0; i < length - 1; i++)
            {
                if (asciiChars[i] == 'C')
                {
                    if (asciiChars[i + 1] == 'E' || asciiChars[i + 1] == 'I' || asciiChars[i + 1] == 'Y')
                    {
                        asciiChars[i] = 'S';
                    }
                }
            }

            // Replace E, I, and Y with A
            for (int i = 0; i < length; i++)
            {
                if (asciiChars[i] == 'E' || asciiChars[i] == 'I' || asciiChars[i] == 'Y')
                {
                    asciiChars[i] = 'A';
                }
            }

            // Remove H's at the start of the string
            int k = 0;
            // The same leftward copy as in Transduce; whatever remains in the buffer past k is
            // ignored because length is lowered to k.
            for (int i = 0; i < length; i++)
            {
                if (asciiChars[i] != 'H')
                {
                    while (i < length)
                    {
                        asciiChars[k] = asciiChars[i];
                        k++;
                        i++;
                    }

                    length = k;
                    break;
                }
            }

            // Remove H at the end of the string if preceded by A, O, or U
            if (length >= 2)
            {
                if (asciiChars[length - 1] == 'H')
                {
                    if (asciiChars[length - 2] == 'A' ||
                        asciiChars[length - 2] == 'O' ||
                        asciiChars[length - 2] == 'U')
                    {
                        asciiChars[length - 1] = ' ';
                        length--;
                    }
                }
            }

            // Remove A, O, U, or Y between S and a trailing N
            if (length >= 3)
            {
                if (asciiChars[length - 1] == 'N' && asciiChars[length - 3] == 'S')
                {
                    if (asciiChars[length - 2] == 'A' || asciiChars[length - 2] == 'O' ||
                        asciiChars[length - 2] == 'U' || asciiChars[length - 2] == 'Y')
                    {
                        asciiChars[length - 2] = 'N';
                        length--;
                        // The blank goes at the new length, just past the counted range.
                        asciiChars[length] = ' ';
                    }
                }
            }

            // Remove the A of a leading MAC
            if (length >= 3)
            {
                if (asciiChars[0] == 'M' && asciiChars[1] == 'A' && asciiChars[2] == 'C')
                {
                    // j trails i by one, so the copy over the A never reads a slot it has already
                    // written.
                    int j = 1;
                    for (int i = 2; i < length; i++)
                    {
                        asciiChars[j] = asciiChars[i];
                        j++;
                    }

                    length--;
                }
            }

            // Remove double letters, they may be created by the steps above
            int l = RemoveDoubleLettersInplace(asciiChars, length);
            // length is used through the start of the second stage, and l carries the count from
            // the double-letter passes onward.
            length = l;

            // -------------Result----------------
            strArray[0] = new string(asciiChars, 0, length);

            if (level == 1) { return strArray; };
            // ------------ End Result -------------

            // Initial letter combinations:

            if (length > 1)
            {
                // initial WR, GN, KN, TS drop first letter

                if (asciiChars[0] == 'W' && asciiChars[1] == 'R')
                {
                    asciiChars[0] = ' ';
                }
                else if ((asciiChars[0] == 'G' || asciiChars[0] == 'K') && asciiChars[1] == 'N')
                {
                    asciiChars[0] = ' ';
                }
                else if (asciiChars[0] == 'T' && asciiChars[1] == 'S')
                {
                    asciiChars[0] = ' ';
                }

                // The shift copies from index 1, which keeps the kept characters at the front of
                // the buffer, and length drops by one.
                if (asciiChars[0] == ' ') // Remove leading spaces
                {
                    k = 0;
                    for (int i = 1; i < length; i++)
                    {
                        asciiChars[k] = asciiChars[i];
                        k++;
                    }

                    length = k;
                }
            }

            // Replace J with A if not preceded by A, O, U, or Y
            for (int i = 1; i < length; i++)
            {
                if (asciiChars[i] == 'J' && asciiChars[i - 1] != 'A' && asciiChars[i - 1] != 'O' &&
                    asciiChars[i - 1] != 'U' && asciiChars[i - 1] != 'Y')
                {
                    asciiChars[i] = 'A';
                }
            }

            // Medial letter substitutions:
            string tempStr = new String(asciiChars, 0, length);

            // As in Transduce, each replacement shortens the text or leaves its length the same,
            // so tempStr always fits in the buffer it is copied back into.
            if (tempStr.Length > 1)
            {
                tempStr = tempStr.Replace("BH", "B");
                tempStr = tempStr.Replace("BP", "B");
                tempStr = tempStr.Replace("CQU", "K");
                tempStr = tempStr.Replace("CHS", "X");
                tempStr = tempStr.Replace("CKS", "X");
                tempStr = tempStr.Replace("CH", "K");
                tempStr = tempStr.Replace("CK", "K");
                tempStr = tempStr.Replace("DH", "D");
                tempStr = tempStr.Replace("DG", "D");
                tempStr = tempStr.Replace("DJ", "J");
                tempStr = tempStr.Replace("DT", "T");
                tempStr = tempStr.Replace("FH", "F");
                tempStr = tempStr.Replace("GHT", "T");
                tempStr = tempStr.Replace("GK", "K");
                tempStr = tempStr.Replace("KS", "X");
                tempStr = tempStr.Replace("LH", "L");
                tempStr = tempStr.Replace("MH", "M");
                tempStr = tempStr.Replace("NH", "N");
                tempStr = tempStr.Replace("MPS", "MS");
                tempStr = tempStr.Replace("PB", "P");
                tempStr = tempStr.Replace("PH", "F");
                tempStr = tempStr.Replace("QU", "K");
                tempStr = tempStr.Replace("RH", "R");
                tempStr = tempStr.Replace("SCH", "SH");
                tempStr = tempStr.Replace("SC", "SK");
                tempStr = tempStr.Replace("SV", "SW");
                tempStr = tempStr.Replace("TCH", "K");
                tempStr = tempStr.Replace("TH", "T");

                // Removed trailing "S" or "Z"
                if (tempStr.EndsWith("S") || tempStr.EndsWith("Z"))
                {
                    // The buffer is refilled from the substituted text, which overwrites the older
                    // characters at its front.
                    tempStr.CopyTo(0, asciiChars, 0, tempStr.Length - 1);
                    length = tempStr.Length - 1;
                }
                else
                {
                    tempStr.CopyTo(0, asciiChars, 0, tempStr.Length);
                    length = tempStr.Length;
                }

                // Remove trailing A, E, I, O, U, W, Y
                for (int i = length - 1; i >= 0; i--)
                {
                    if (asciiChars[i] != 'A' && asciiChars[i] != 'E' && asciiChars[i] != 'I' && asciiChars[i] != 'O'
                          && asciiChars[i] != 'U' && asciiChars[i] != 'W' && asciiChars[i] != 'Y')
                    {
                        length = i + 1;
                        break;
                    }
                }

                // Rebuild the string without the removed trailing chars
                tempStr = new String(asciiChars, 0, length);

                // Transformations
                tempStr = tempStr.Replace("AUGH", "A");
                tempStr = tempStr.Replace("AGH", "A");
                tempStr = tempStr.Replace("AH", "A");
                tempStr = tempStr.Replace("AO", "A");
                tempStr = tempStr.Replace("AW", "A");
                tempStr = tempStr.Replace("AU", "O");
                tempStr = tempStr.Replace("OUGH", "O");
                tempStr = tempStr.Replace("GH", "G");
                tempStr = tempStr.Replace("OW", "O");
                tempStr = tempStr.Replace("OA", "O");
                tempStr = tempStr.Replace("OO", "O");
                tempStr = tempStr.Replace("OE", "O");
                tempStr = tempStr.Replace("OI", "O");
                tempStr = tempStr.Replace("OU", "O");
                tempStr = tempStr.Replace("UA", "A");
                tempStr = tempStr.Replace("UO", "O");
                tempStr = tempStr.Replace("UH", "U");
                tempStr = tempStr.Replace("UW", "U");

                // Medial W followed by A, O, or U is removed
                int posW = tempStr.IndexOf('W');
                if (posW > 0 && posW < tempStr.Length - 1)
                {
                    if (tempStr[posW + 1] == 'A' || tempStr[posW + 1] == 'O' || tempStr[posW + 1] == 'U')
                    {
                        tempStr = tempStr.Substring(0, posW) + tempStr.Substring(posW + 1, tempStr.Length - posW - 1);
                    }
                }

                // Leading O not followed by A, O, U, or W is removed
                if (tempStr[0] == 'O' && tempStr.Length > 1 && tempStr[1] != 'A' && tempStr[1] != 'O' && tempStr[1] != 'U' && tempStr[1] != 'W')
                {
                    tempStr = tempStr.Substring(1, tempStr.Length - 1);
                }
            }

            // Remove double letters, they may be created by the steps above
            tempStr.CopyTo(0, asciiChars, 0, tempStr.Length);
            // l becomes the length of the second key. From here every loop runs to l, not to
            // asciiChars.Length, which would include leftover characters.
            l = RemoveDoubleLettersInplace(asciiChars, tempStr.Length);

            // ----------------- Result -------------
            strArray[1] = new string(asciiChars, 0, l);

            if (level == 2) { return strArray; };
            // ------------- End Result ------------

            // Letter renaming:
            // Z becomes S
            // C becomes K
            // G becomes J
            // X becomes K
            // P, F, or V become B
            // T becomes D
            // N becomes M
            // H or W are space
            for (int i = 0; i < l; i++)
            {
                // The same single-pass renaming as in Transduce, limited to the first l
                // characters.
                if (asciiChars[i] == 'Z')
                {
                    asciiChars[i] = 'S';
                }
                else if (asciiChars[i] == 'C')
                {
                    asciiChars[i] = 'K';
                }
                else if (asciiChars[i] == 'G')
                {
                    asciiChars[i] = 'J';
                }
                else if (asciiChars[i] == 'G' || asciiChars[i] == 'X')
                {
                    asciiChars[i] = 'K';
                }
                else if (asciiChars[i] == 'F' || asciiChars[i] == 'P' || asciiChars[i] == 'V')
                {
                    asciiChars[i] = 'B';
                }
                else if (asciiChars[i] == 'T')
                {
                    asciiChars[i] = 'D';
                }
                else if (asciiChars[i] == 'N')
                {
                    asciiChars[i] = 'M';
                }
                else if (asciiChars[i] == 'H' || asciiChars[i] == 'W')
                {
                    // The blanks written here are squeezed out by RemoveSpacesInplace, which
                    // returns the shorter count.
                    asciiChars[i] = ' ';
                }
            }

            // Remove Space
            l = RemoveSpacesInplace(asciiChars, l);

            // Remove double letters, they may be created by the steps above
            l = RemoveDoubleLettersInplace(asciiChars, l);
            // ------------- Result -------------
            strArray[2] = new string(asciiChars, 0, l);
            if (level == 3) { return strArray; }
            // -------------- End Result ---------

            // Medial A becomes space, medial U becomes O
            for (int i = 1; i < l; i++)
            {
                if (asciiChars[i] == 'A')
                {
                    asciiChars[i] = ' ';
                }
                else if (asciiChars[i] == 'U')
                {
                    // (i + 1) == (l - 1) puts the U second to last in the counted key, the same
                    // position Transduce tests against asciiChars.Length.
                    if ((orig_length > 4) && (i > 0) && ((i + 1) == (l - 1)) && (asciiChars[i - 1] == 'R') &&
                    (asciiChars[i + 1] == 'M'))
                    { asciiChars[i] = ' '; }
                    else { asciiChars[i] = 'O'; }
                }

            }

            // Remove Space
            l = RemoveSpacesInplace(asciiChars, l);

            // Remove double letters, they may be created by the steps above
            l = RemoveDoubleLettersInplace(asciiChars, l);

            // ------------- Result ------------
            strArray[3] = new string(asciiChars, 0, l);

            if (level == 4) { return strArray; }

            // ------------- End Result --------

            // Medial A, E, I, O, U become space
            for (int i = 1; i < l; i++)
            {
                // Blanks every vowel after the first letter; the RemoveSpacesInplace call below
                // then closes the gaps and lowers l.
                if (asciiChars[i] == 'A' || asciiChars[i] == 'E' || asciiChars[i] == 'I' || asciiChars[i] == 'O' || asciiChars[i] == 'U')
                {
                    asciiChars[i] = ' ';
                }

            }

            // Remove Space
            l = RemoveSpacesInplace(asciiChars, l);

            // F, P, and V become B. T becomes D. N becomes M.
            // G, J, K, Q, S, X, and Z become C
            for (int i = 0; i < l; i++)
            {
                // The fifth key keeps adjacent letters of the same class; only the pass after the
                // snapshot collapses them.
                if (asciiChars[i] == 'F' || asciiChars[i] == 'P' || asciiChars[i] == 'V')
                {
                    asciiChars[i] = 'B';
                }
                else if (asciiChars[i] == 'G' || asciiChars[i] == 'J' || asciiChars[i] == 'K' ||
                    asciiChars[i] == 'Q' || asciiChars[i] == 'S' || asciiChars[i] == 'X' || asciiChars[i] == 'Z')
                {
                    asciiChars[i] = 'C';
                }
                else if (asciiChars[i] == 'T')
                {
                    asciiChars[i] = 'D';
                }
                else if (asciiChars[i] == 'N')
                {
                    asciiChars[i] = 'M';
                }
            }

            // -------------- Result -------------
            strArray[4] = new string(asciiChars, 0, l);

            if (level == 5) { return strArray; }
            //--------------------------------------

            // Remove double letters, they may be created by the steps above
            l = RemoveDoubleLettersInplace(asciiChars, l);

            // The sixth key is built from the collapsed count.
            strArray[5] = new string(asciiChars, 0, l);

            return strArray;
        }

        /// <summary>
        /// Keeps a character when it differs from the next one or is the last counted one, so each
        /// run of equal letters shrinks to one letter: BOOK gives BOK. It always returns a new
        /// array whose Length is the kept count, and a length of 0 gives an empty array.
        /// </summary>
        private static char[] RemoveDoubleLetters(char[] inputChars, int length)
        {
            int k = 0;
            char[] tmpchars = new char[length];

            for (int i = 0; i < length; i++)
            {
                // The i >= length - 1 test comes first, so the last slot is kept without reading
                // inputChars[i + 1], which may lie past the counted range or the array.
                if (i >= (length - 1) || (inputChars[i] != inputChars[i + 1]))
                {
                    tmpchars[k] = inputChars[i];
                    k++;
                }
            }

            // When nothing was dropped, the first buffer already has the right size and is
            // returned as it is.
            if (k != length)
            {
                char[] tmpchars2 = new char[k];
                for (int i = 0; i < k; i++)
                {
                    tmpchars2[i] = tmpchars[i];
                }

                tmpchars = tmpchars2;
            }

            return tmpchars;
        }

        /// <summary>
        /// Does the same collapse as RemoveDoubleLetters, but inside inputChars. The write index j
        /// never passes i, so no unread character is overwritten. It returns the new count; the
        /// slots from that count up to inputLength keep old characters.
        /// </summary>
        private static int RemoveDoubleLettersInplace(char[] inputChars, int inputLength)
        {
            // Zero or one characters cannot hold a pair, and the code after the loop reads
            // inputChars[inputLength - 1], which needs at least one.
            if ((inputLength == 0) || (inputLength == 1))
            {
                return inputLength;
            }
            else
            {
                int j = 0;

                for (int i = 0; i < (inputLength - 1); i++)
                {
                    if (inputChars[i] != inputChars[i + 1])
                    {
                        inputChars[j] = inputChars[i];
                        j++;
                    }
                }

                // The last character has no successor to compare with, so it is always kept; it
                // stands for the final run, such as the K of BOOK.
                inputChars[j] = inputChars[inputLength - 1];
                j++;

                return j;
            }
        }

        /// <summary>
        /// Copies each non-space character into a fresh buffer and trims that buffer to the kept
        /// count, so the returned array's Length is the new logical length. Only the space
        /// character is removed; tabs and other characters stay.
        /// </summary>
        private static char[] RemoveSpaces(char[] inputChars, int inputLength)
        {
            char[] temp = new char[inputLength];
            int k = 0;

            for (int i = 0; i < inputLength; i++)
            {
                if (inputChars[i] != ' ')
                {
                    temp[k] = inputChars[i];
                    k++;
                }
            }

            if (k != inputLength)
            {
                char[] temp2 = new char[k];
                for (int i = 0; i < k; i++)
                {
                    temp2[i] = temp[i];
                }

                temp = temp2;
            }

            return temp;
        }

        /// <summary>
        /// Moves the non-space characters to the front of inputChars and returns how many there
        /// are. The slots after that count still hold earlier characters, so callers must use the
        /// returned value.
        /// </summary>
        private static int RemoveSpacesInplace(char[] inputChars, int inputLength)
        {
            int k = 0;

            for (int i = 0; i < inputLength; i++)
            {
                if (inputChars[i] != ' ')
                {
                    inputChars[k] = inputChars[i];
                    k++;
                }
            }

            return k;
        }

        /// <summary>
        /// The number of keys a full run produces; passing it as level fills every slot of the
        /// returned array.
        /// </summary>
        public static int All = 6;

    }

}
