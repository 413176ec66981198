/*
 * Scores how closely two people agree on names, event dates and event places, and picks which of a
 * person's name, date and place attributes to keep. The result is an integer where positive means
 * agreement and negative means disagreement. Name and place attributes are turned into
 * CompareEntity objects (CompareName, ComparePlace) built from typed parts, each holding a
 * WordInfo with lowercased text, transduced forms and weight sets. To score a pair, both entities
 * are wrapped in fresh EntityComparer objects whose Matched flags record which parts have been
 * paired, so later steps skip those parts. The ComputeBest* and ComputePlaceScore methods return
 * the maximum over every pairing of the two persons' best attributes, and GetBestNames and
 * GetBestAttributes drop near-duplicates into the attribute kept ahead of them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RecordLinkingFramework
{
    class Score
    {
        #region Constants

        ////////////////////////////////////////////////////////////////////////
        private static int LastNameCrossMatchPenalty = 7;
        /// <summary>
        /// Cross-match penalties are tenths applied when a part matches a part of a different type,
        /// so a given name matched to a middle name of weight 25 keeps 25 * 9 / 10 = 22.
        /// </summary>
        private static int GivenNameCrossMatchPenalty = 9;
        private static int PlaceCrossMatchPenalty = 9;
        /// <summary>
        /// Extra scale for a match found only on transduced form i when the Jaro-Winkler value is
        /// below 0.9. Later forms keep less: form 1 with weight 40 and similarity 0.8 gives
        /// (int)(40 * 0.33 * 0.8) = 10.
        /// </summary>
        private static readonly double[] WinklerPenalty = {0.5, 0.33, 0.25, 0.2}; 

        #endregion

        #region Private Classes and Class Instances

        ////////////////////////////////////////////////////////////////////////
        private class EntityComparer
        {
            /// <summary>
            /// Divisors for Jaro-Winkler scores, indexed excellent, good, average, poor. The
            /// reverse table starts at 2, so a similarity found only on reversed strings keeps at
            /// most half the weight.
            /// </summary>
            private static int[] ForwardWinklerPenalty = {1, 3, 6, 15};
            private static int[] ReverseWinklerPenalty = {2, 3, 6, 15};
            /// <summary>
            /// Band boundaries for ComputeFinalJaroWinklerScore. A value must exceed CutoffPoor to
            /// be scored at all, so the last band in practice covers values above 0.79 and below
            /// 0.81.
            /// </summary>
            private const double CutoffExcellent = 0.91;
            private const double CutoffGood = 0.89;
            private const double CutoffAverage = 0.81;
            private const double CutoffPoor = 0.79;

            /// <summary>
            /// Shares the entity's parts array by reference but gets its own Matched flags. This is
            /// why a new comparer is needed for every pairing: flags left from one comparison would
            /// make parts look already used in the next.
            /// </summary>
            public EntityComparer(CompareEntity compareEntity) : this(compareEntity.Parts)
            {
            }

            public EntityComparer(CompareEntityPart[] compareParts)
            {
                CompareParts = compareParts;
                // All flags start false, meaning no part has been paired yet.
                Matched = new bool[compareParts.Length];
            }

            /// <summary>
            /// Parts being compared; the index is the part position, such as surname, first name
            /// and middle names, or city through country for places.
            /// </summary>
            public readonly CompareEntityPart[] CompareParts;
            /// <summary>
            /// Parallel to CompareParts. True once a part has been paired with a part of the other
            /// entity, whether that pairing scored positive or, in ComputeMismatchScores, negative.
            /// </summary>
            public readonly bool[] Matched;

            /// <summary>
            /// Scores part partPos of this entity against the other entity. It first tries the same
            /// position, then, if crossMatch is set and that gave nothing positive, the first
            /// unmatched other position that scores positive. Only a positive result sets Matched
            /// on both sides. With cross-matching, a failed search returns the value of the last
            /// attempt, which may be negative. partPos must also be a valid index into the other
            /// entity's Matched array.
            /// </summary>
            public int ComputeEntityPartScore(EntityComparer otherEntity, int partPos, bool crossMatch, int crossMatchPenalty)
            {
                int score = 0;
                // Returns 0 without comparing when this part was already paired or the other
                // entity has no parts.
                if (!Matched[partPos] && otherEntity.CompareParts.Length != 0)
                {
                    // A part of the other entity that is already paired is not compared again at
                    // the same position; the score stays 0 and the cross-match search may still
                    // run.
                    score = otherEntity.Matched[partPos] ? 0 : ComputeEntityMatch(partPos, otherEntity, partPos);
                    if (score > 0)
                    {
                        Matched[partPos] = true;
                        otherEntity.Matched[partPos] = true;
                    }
                    else if (crossMatch)
                    {
                        // Scans the other entity's parts in order and stops at the first positive
                        // match. Position partPos is skipped because it was just tried or is
                        // already used.
                        for (int otherPos = 0; otherPos < otherEntity.CompareParts.Length; otherPos++)
                        {
                            if (!otherEntity.Matched[otherPos] && otherPos != partPos)
                            {
                                score = ComputeEntityMatch(partPos, otherEntity, otherPos);
                                if (score > 0)
                                {
                                    // Only a pairing across part types, such as first name against
                                    // middle name, is penalised. Pairings between parts of the
                                    // same type keep their full score.
                                    if (CompareParts[partPos].PartType != otherEntity.CompareParts[otherPos].PartType)
                                    {
                                        // Integer arithmetic can reach 0, for example 1 * 7 / 10,
                                        // so the result is raised to 1 to keep a positive match
                                        // positive.
                                        score = score * crossMatchPenalty / 10;
                                        if (score == 0)
                                        {
                                            score = 1;
                                        }
                                    }

                                    // Both parts are consumed so that later part scores and the
                                    // mismatch pass skip them.
                                    Matched[partPos] = true;
                                    otherEntity.Matched[otherPos] = true;

                                    break;
                                }
                            }
                        }
                    }
                }

                return score;
            }

            /// <summary>
            /// Compares one part of this entity with one part of the other and leaves the Matched
            /// flags to the caller. The checks run as a cascade: same nonzero id or same text gives
            /// full weight; an initial on either side goes to the initials rule; otherwise
            /// transduced forms, then Jaro-Winkler, then substring containment each return a
            /// reduced weight. If all of them fail, the full weight is returned negated.
            /// </summary>
            public int ComputeEntityMatch(int partPos, EntityComparer otherEntity, int otherPartPos)
            {
                int score = 0;
                // Empty or unknown words give 0, neither agreement nor disagreement.
                if (CompareParts[partPos].Word.text.Length != 0 && otherEntity.CompareParts[otherPartPos].Word.text.Length != 0 && !CompareParts[partPos].Word.isUnknown && !otherEntity.CompareParts[otherPartPos].Word.isUnknown)
                {
                    // An id of 0 means the word carries no id; name words are always built with 0,
                    // so names fall through to the text comparisons.
                    if (CompareParts[partPos].Word.Id != 0 && CompareParts[partPos].Word.Id == otherEntity.CompareParts[otherPartPos].Word.Id)
                    {
                        score = Weights.CalculateScore(CompareParts[partPos].PartType, CompareParts[partPos].Word.weightSet[0], otherEntity.CompareParts[otherPartPos].PartType, otherEntity.CompareParts[otherPartPos].Word.weightSet[0]);
                    }
                    else
                    {
                        // Identical single letters are caught here, so the initials rule only sees
                        // differing texts.
                        if (CompareParts[partPos].Word.text.Equals(otherEntity.CompareParts[otherPartPos].Word.text))
                        {
                            score = Weights.CalculateScore(CompareParts[partPos].PartType, CompareParts[partPos].Word.weightSet[0], otherEntity.CompareParts[otherPartPos].PartType, otherEntity.CompareParts[otherPartPos].Word.weightSet[0]);
                        }
                        else if (CompareParts[partPos].Word.isInitial || otherEntity.CompareParts[otherPartPos].Word.isInitial)
                        {
                            // Either side being a single letter is enough, so "j" against "john"
                            // goes to the initials rule rather than the fuzzy comparisons.
                            score = ComputeScoreForInitials(CompareParts[partPos], otherEntity.CompareParts[otherPartPos]);
                        }
                        else
                        {
                            // The weight an exact match would have earned. The later stages scale
                            // it down, and it is returned negated when nothing matches.
                            int bestScore = Weights.CalculateScore(CompareParts[partPos].PartType, CompareParts[partPos].Word.weightSet[0], otherEntity.CompareParts[otherPartPos].PartType, otherEntity.CompareParts[otherPartPos].Word.weightSet[0]);
                            double jaroWinklerComparisonValue = Weights.Winkler(CompareParts[partPos].Word.text, otherEntity.CompareParts[otherPartPos].Word.text);
                            // The Jaro-Winkler value is computed once and reused by both the
                            // transducer stage and the Jaro-Winkler stage.
                            int transducedScore = ComputeScoreUsingTransducer(CompareParts[partPos], otherEntity.CompareParts[otherPartPos], jaroWinklerComparisonValue, bestScore);
                            if (transducedScore > 0)
                            {
                                score = transducedScore;
                            }
                            else
                            {
                                // Reached only when no transduced form matched, or when the scaled
                                // transducer score truncated to 0.
                                int jaroWinklerScore = ComputeJaroWinklerScore(CompareParts[partPos], otherEntity.CompareParts[otherPartPos], bestScore, jaroWinklerComparisonValue);
                                if (jaroWinklerScore > 0)
                                {
                                    score = jaroWinklerScore;
                                }
                                else
                                {
                                    // For example, with bestScore 40, "son" inside "johnson" is a
                                    // suffix match and gives 24.
                                    int containedScore = CheckForRegionMatches_Optimized(bestScore, CompareParts[partPos].Word.text, otherEntity.CompareParts[otherPartPos].Word.text);
                                    if (containedScore > 0)
                                    {
                                        score = containedScore;
                                    }
                                    else
                                    {
                                        // No stage matched, so the disagreement costs as much as
                                        // an agreement would have earned.
                                        score = bestScore * -1;
                                    }
                                }
                            }
                        }
                    }
                }

                return score;
            }

            /// <summary>
            /// Looser yes/no test used for siblings. Parts match on equal text; when one side is a
            /// single letter with the same first letter ("j" against "john"); on a Jaro-Winkler
            /// value above 0.92; or when the shorter text of at least three characters lies inside
            /// the longer one.
            /// </summary>
            public static bool ExactPartMatch(CompareEntityPart comparePart1, CompareEntityPart comparePart2)
            {
                string name1 = comparePart1.Word.text;
                string name2 = comparePart2.Word.text;

                bool match = false;
                if (name1.Equals(name2))
                {
                    match = true;
                }
                else
                {
                    // The fuzzy tests run when neither text is a single letter, or when the first
                    // letters differ. So "j" against "mary" goes on to the fuzzy tests and fails
                    // them, because a one-letter text can never be contained.
                    if (name1.Length != 1 && name2.Length != 1 || name1[0] != name2[0])
                    {
                        double jaroWinklerComparisonValue = Weights.Winkler(name1, name2);
                        if (jaroWinklerComparisonValue > 0.92)
                        {
                            match = true;
                        }
                        else
                        {
                            // With a base score of 100, the result is positive exactly when the
                            // containment test succeeds, so only its sign is used here.
                            int containedScore = CheckForRegionMatches_Optimized(100, name1, name2);
                            if (containedScore > 0)
                            {
                                match = true;
                            }
                        }
                    }
                    else
                    {
                        // At least one side is a single letter and the first letters agree, so the
                        // pair is treated as an initial and its name.
                        match = true;
                    }
                }

                return match;
            }

            /// <summary>
            /// Debug text listing each part with its pairing state, for example "smith+, john-".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < CompareParts.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append(CompareParts[i].Word.text + (Matched[i] ? "+" : "-"));
                }

                return sb.ToString();
            }

            /// <summary>
            /// Returns a reduced score when the shorter string, of at least three characters, lies
            /// inside the longer one. A prefix or suffix keeps 6/10 of the score and a middle
            /// occurrence keeps half, never less than 1. Otherwise it returns 0. On equal lengths
            /// string2 is treated as the longer string.
            /// </summary>
            private static int CheckForRegionMatches(int score, string string1, string string2)
            {
                int newScore = 0;
                string bigString = "";
                string smallString = "";
                if (string1.Length > string2.Length)
                {
                    bigString = string1;
                    smallString = string2;
                }
                else
                {
                    bigString = string2;
                    smallString = string1;
                }

                // Strings of one or two characters never count as contained, so initials and short
                // fragments cannot match this way.
                if (smallString.Length > 2)
                {
                    if (bigString.EndsWith(smallString) || bigString.StartsWith(smallString))
                    {
                        // Some "%" of penalty points removed for exact matches at beginning or end of other string
                        newScore = score * 6 / 10;
                        if (newScore <= 0)
                        {
                            newScore = 1;
                        }
                    }
                    else
                    {
                        // Some "%" of penalty points removed for exact matches in middle of other string
                        if (bigString.Contains(smallString))
                        {
                            newScore = score / 2;
                            if (newScore <= 0)
                            {
                                newScore = 1;
                            }
                        }
                    }
                }

                return newScore;
            }

            /// <summary>
            /// Same scoring as CheckForRegionMatches, but found with a single IndexOf search. Only
            /// the first occurrence decides between prefix or suffix and middle: with score 40,
            /// "ohn" in "johnson" sits at position 1 and gives 20, while "son" ends at the string's
            /// length and gives 40 * 6 / 10 = 24.
            /// </summary>
            private static int CheckForRegionMatches_Optimized(int score, string string1, string string2)
            {
                int newScore = 0;
                string bigString;
                string smallString;

                if (string1.Length > string2.Length)
                {
                    bigString = string1;
                    smallString = string2;
                }
                else
                {
                    bigString = string2;
                    smallString = string1;
                }

                // Shorter strings give 0, so callers fall through to their final negative or false
                // outcome.
                if (smallString.Length > 2)
                {
                    // On equal lengths, containment means the strings are identical, which callers
                    // have already handled.
                    int pos = bigString.IndexOf(smallString);
                    if (pos != -1)
                    {
                        // Position 0 means a prefix, and position plus length equal to the longer
                        // string's length means a suffix.
                        if (pos == 0 || (pos + smallString.Length == bigString.Length))
                        {
                            // Some "%" of penalty points removed for exact matches at beginning or end of other string
                            newScore = score * 6 / 10;
                            if (newScore <= 0)
                            {
                                newScore = 1;
                            }
                        }
                        else
                        {
                            // Some "%" of penalty points removed for exact matches in middle of other string
                            if (pos > 0)
                            {
                                newScore = score / 2;
                                if (newScore <= 0)
                                {
                                    newScore = 1;
                                }
                            }
                        }
                    }
                }
                return newScore;
            }

            /// <summary>
            /// Scores a pair in which at least one side is a single letter, so only the first
            /// characters are compared. When they agree, a part type of 0 gives 0, equal types give
            /// the full weight, and different types give just 1. Differing first letters give the
            /// full weight negated. Both texts are non-empty, because ComputeEntityMatch checks
            /// that first.
            /// </summary>
            private int ComputeScoreForInitials(CompareEntityPart name1, CompareEntityPart name2)
            {
                int score = 0;
                if (name1.Word.text[0].Equals(name2.Word.text[0]))
                {
                    if (name1.PartType != 0)
                    {
                        score = name1.PartType == name2.PartType ? Weights.CalculateScore(name1.PartType, name1.Word.weightSet[0], name2.PartType, name2.Word.weightSet[0]) : 1;
                    }
                }
                else
                {
                    // For example, "j" against "mary" costs the same weight that an exact match
                    // would have earned.
                    score = -1 * Weights.CalculateScore(name1.PartType, name1.Word.weightSet[0], name2.PartType, name2.Word.weightSet[0]);
                }

                return score;
            }

            /// <summary>
            /// Walks the transduced forms in order and scores only the first index where both words
            /// have the same form. Transduced form i draws its weight from weightSet[i + 1],
            /// because slot 0 holds the weights for the raw text. The other word's form array is
            /// read with the same index, so it must be at least as long as this word's array. The
            /// method returns 0 when no form agrees.
            /// </summary>
            private int ComputeScoreUsingTransducer(CompareEntityPart entity, CompareEntityPart otherEntity, double jaroWinklerComparisonValue, int bestNameScore)
            {
                int transducedScore = 0;
                for (int i = 0; i < entity.Word.transducedName.Length; i++)
                {
                    if (entity.Word.transducedName[i].Equals(otherEntity.Word.transducedName[i]))
                    {
                        int bestScore = Weights.CalculateScore(entity.PartType, entity.Word.weightSet[i + 1], otherEntity.PartType, entity.Word.weightSet[i + 1]);
                        // For the first form with a close spelling (0.9 or more), the larger of
                        // the form's weight and the full name weight scaled by the similarity is
                        // taken. For example, bestNameScore 40 and similarity 0.95 give 38 when
                        // the form's weight is 30.
                        if (i == 0 && jaroWinklerComparisonValue >= 0.9)
                        {
                            if (bestScore > bestNameScore * jaroWinklerComparisonValue)
                            {
                                transducedScore = bestScore;
                            }
                            else
                            {
                                transducedScore = (int)(bestNameScore * jaroWinklerComparisonValue);
                            }
                        }
                        else
                        {
                            // For a later form, or for a similarity below 0.9, the form's weight
                            // is used, and below 0.9 it is further scaled by WinklerPenalty[i] and
                            // the similarity. The result may truncate to 0, which sends the caller
                            // on to the Jaro-Winkler stage.
                            transducedScore = bestScore;
                            if (jaroWinklerComparisonValue < 0.9)
                            {
                                transducedScore = (int)(transducedScore * WinklerPenalty[i] * jaroWinklerComparisonValue);
                            }
                        }

                        break;
                    }
                }

                return transducedScore;
            }

            /// <summary>
            /// Uses the forward similarity when it is above CutoffPoor. Otherwise it computes the
            /// similarity of the reversed strings with the harsher reverse divisors, so words that
            /// differ mostly at the start can still score. It returns 0 when neither value exceeds
            /// the cutoff.
            /// </summary>
            private int ComputeJaroWinklerScore(CompareEntityPart name1, CompareEntityPart name2, int bestScore, double jaroWinklerComparisonValue)
            {
                int jaroWinklerScore = 0;
                if (jaroWinklerComparisonValue > CutoffPoor)
                {
                    jaroWinklerScore = ComputeFinalJaroWinklerScore(bestScore, jaroWinklerComparisonValue, ForwardWinklerPenalty);
                }
                else
                {
                    jaroWinklerComparisonValue = Weights.WinklerReversed(name1.Word.text, name2.Word.text);
                    if (jaroWinklerComparisonValue > CutoffPoor)
                    {
                        jaroWinklerScore = ComputeFinalJaroWinklerScore(bestScore, jaroWinklerComparisonValue, ReverseWinklerPenalty);
                    }
                }

                return jaroWinklerScore;
            }

            /// <summary>
            /// Divides the similarity-scaled weight by the divisor for the band. For example,
            /// weight 40 and similarity 0.90 fall in the good band: forward divisor 3 gives
            /// (int)(40 * 0.9 / 3) = 12. Similarity 0.80 falls in the last band: divisor 15 gives
            /// 2.
            /// </summary>
            private int ComputeFinalJaroWinklerScore(int bestScore, double jaroWinklerComparisonValue, int[] scorePenalty)
            {
                int jaroWinklerScore = 0;

                int penalty = 1;
                if (jaroWinklerComparisonValue >= CutoffExcellent)
                {
                    penalty = scorePenalty[0];
                }
                else if (jaroWinklerComparisonValue >= CutoffGood)
                {
                    penalty = scorePenalty[1];
                }
                else if (jaroWinklerComparisonValue >= CutoffAverage)
                {
                    penalty = scorePenalty[2];
                }
                else
                {
                    penalty = scorePenalty[3];
                }

                // The result is at least 1, so any pair above the cutoff counts as a positive
                // match.
                jaroWinklerScore = (int)(bestScore * jaroWinklerComparisonValue / penalty);
                if (jaroWinklerScore <= 0)
                {
                    jaroWinklerScore = 1;
                }

                return jaroWinklerScore;
            }

            /// <summary>
            /// Reverses the string by UTF-16 code units.
            /// </summary>
            private string Reverse(string text)
            {
                char[] charText = text.ToCharArray();
                Array.Reverse(charText);
                return new string(charText);
            }
        }

        ////////////////////////////////////////////////////////////////////////
        private class WordInfo
        {
            /// <summary>
            /// Normalises a word for comparison. The stored text is lowercased, with null becoming
            /// empty. The word is flagged unknown, initial (exactly one character) or compound. Its
            /// transduced forms and one weight set per weight table are also computed. The
            /// transducer and the weight lookups receive the constructor's text argument with
            /// hyphens turned into spaces, not the lowercased stored text.
            /// </summary>
            public WordInfo(Weights.WeightTableType weightTableType, string text, Weights weights, int id)
            {
                if (text != null)
                {
                    this.text = text.ToLower();
                }
                else
                {
                    this.text = "";
                }

                // The unknown test runs on the lowercased text, so "Unknown" and "UNK" are both
                // caught by the lowercase list.
                isUnknown = IsUnknown(this.text);

                if (text.Length == 1)
                {
                    isInitial = true;
                }

                // A separator must come after the first character, so a leading hyphen does not
                // make a word compound. The hyphen replacement changes only the local text used
                // below, not the stored text.
                if (text.IndexOf("-") > 0 || text.IndexOf(" ") > 0)
                {
                    isCompound = true;
                    text = text.Replace("-", " ");
                }

                // Transduce a maximum of four strings
                transducedName = Transducer.Transduce_Optimized(text, 4);

                // Slot 0 holds the weights for the word itself, and slot i holds the weights for
                // transduced form i - 1. So the transducer must return at least NumberWeightTables
                // - 1 forms.
                weightSet = new Weights.WeightSet[Weights.NumberWeightTables];
                weightSet[0] = weights.GetWeightSet(weightTableType, text, 0);
                for (int i = 1; i < weightSet.Length; i++)
                {
                    weightSet[i] = weights.GetWeightSet(weightTableType, transducedName[i - 1], i);
                }

                // An id of 0 means no id; ComputeEntityMatch then compares by text.
                Id = id;
            }

            /// <summary>
            /// Lowercased; empty when the input was null.
            /// </summary>
            public string text;
            public int Id;
            /// <summary>
            /// Set for one-character input; it routes comparisons to the initials rule and adds
            /// only 1 to completeness.
            /// </summary>
            public bool isInitial;
            public bool isCompound;
            public bool isUnknown;
            public string[] transducedName;
            /// <summary>
            /// Indexed as described at the constructor; entries are looked up by part type in
            /// Weights.CalculateScore.
            /// </summary>
            public Weights.WeightSet[] weightSet;

            /// <summary>
            /// A word is unknown when it is blank, starts with "--", or equals one of the listed
            /// placeholder words exactly. "unknown smith" is therefore not unknown.
            /// </summary>
            private static bool IsUnknown(string value)
            {
                bool result = false;
                if (value == null || value.Trim().Length == 0)
                {
                    result = true;
                }
                else if (value.StartsWith("--"))
                {
                    result = true;
                }
                else if (UnknownList.ContainsKey(value))
                {
                    result = true;
                }
                return result;
            }

            /// <summary>
            /// Used only as a set of keys; the values are null.
            /// </summary>
            private static Dictionary<string, string> UnknownList;
            private static string[] UnknownValues = {"unknown",
                                                     "inconnue",
                                                     "living",
                                                     "private",
                                                     "priv",
                                                     "spouses",
                                                     "spouse",
                                                     "unk"};
            /// <summary>
            /// Dictionary.Add throws on a duplicate key, so every entry in UnknownValues must be
            /// distinct.
            /// </summary>
            static WordInfo()
            {
                UnknownList = new Dictionary<string, string>();
                for (int i = 0; i < UnknownValues.Length; i++)
                {
                    UnknownList.Add(UnknownValues[i], null);
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////
        private class CompareEntityPart
        {
            /// <summary>
            /// Pairs a word with a part type, an int taken from a Weights enum (NameWeightType or
            /// PlaceWeightType). The part type selects which weight is read and decides whether two
            /// parts count as the same kind.
            /// </summary>
            public CompareEntityPart(int partType, WordInfo word)
            {
                PartType = partType;
                Word = word;
            }

            public readonly int PartType;
            public readonly WordInfo Word;
        }

        ////////////////////////////////////////////////////////////////////////
        private abstract class CompareEntity : ComparisonInformation
        {
            /// <summary>
            /// Subclasses fill parts in their constructors; Parts and Completeness assume that has
            /// been done.
            /// </summary>
            public CompareEntity(Attribute attribute)
            {
                this.Attribute = attribute;
            }

            public readonly Attribute Attribute;
            protected CompareEntityPart[] parts;
            /// <summary>
            /// int.MinValue marks completeness as not yet computed. It is computed once, on the
            /// first read, since the parts are fixed after construction.
            /// </summary>
            private int completeness = int.MinValue;

            public CompareEntityPart[] Parts
            {
                get { return parts; }
            }

            /// <summary>
            /// Sums +4 for each full word, +1 for each initial and -4 for each unknown word. For
            /// example, "smith", "j", "unknown" gives 4 + 1 - 4 = 1.
            /// </summary>
            public int Completeness
            {
                get
                {
                    if (completeness == int.MinValue)
                    {
                        completeness = 0;
                        for (int i = 0; i < Parts.Length; i++)
                        {
                            if (Parts[i].Word.isUnknown)
                            {
                                completeness -= 4;
                            }
                            else if (Parts[i].Word.isInitial)
                            {
                                completeness++;
                            }
                            else
                            {
                                completeness += 4;
                            }
                        }
                    }

                    return completeness;
                }
            }
        }

        #endregion

        #region Locals and Instance Construction

        ////////////////////////////////////////////////////////////////////////
        private int minIndividualScore;
        private int minFamilyScore;
        private Weights weights;
        /// <summary>
        /// Holds the weight tables used to build comparison entities and date scores, along with
        /// the two thresholds exposed below.
        /// </summary>
        public Score(Weights weights, int minIndividualScore, int minFamilyScore)
        {
            this.weights = weights;
            this.minFamilyScore = minFamilyScore;
            this.minIndividualScore = minIndividualScore;
        }

        public int MinIndividualScore
        {
            get { return minIndividualScore; }
        }

        public int MinFamilyScore
        {
            get { return minFamilyScore; }
        }

        ////////////////////////////////////////////////////////////////////////
        public void GetNameWeights(string name, out int femaleWeight, out int maleWeight)
        {
            // Reads the name's raw-text weight set from the name table, then takes entry 1 as the
            // female weight and entry 2 as the male weight.
            Weights.WeightSet weightset = weights.GetWeightSet(Weights.WeightTableType.Name, name, 0);
            femaleWeight = weightset.GetWeight(1);
            maleWeight = weightset.GetWeight(2);
        }

        ////////////////////////////////////////////////////////////////////////
        public ComparisonInformation CreateComparisonInformation(ComparisonAttribute comparisonAttribute, Gender gender)
        {
            // Returns null for any attribute that is neither a place nor a name. Gender affects
            // only how name parts choose their weight types.
            ComparisonInformation comparisonInformation = null;

            if (comparisonAttribute is EventPlace)
            {
                comparisonInformation = new ComparePlace((EventPlace) comparisonAttribute, weights);
            }
            else if (comparisonAttribute is NameAttribute)
            {
                comparisonInformation = new CompareName((NameAttribute) comparisonAttribute, gender, weights);
            }

            return comparisonInformation;
        }

        #endregion

        #region Name Comparison Methods

        ////////////////////////////////////////////////////////////////////////
        public int ComputeBestNameScore(ConsolidationTable consolidationTable, bool areSiblings, Person person1, Person person2)
        {
            // Stays int.MinValue when either person has no best name attributes.
            int bestscore = int.MinValue;
            // Person1's gender is used unless it is unknown, in which case person2's is used; the
            // chosen gender decides whether the spouse-surname test runs.
            Gender gender = person1.Gender != Gender.Unknown ? person1.Gender : person2.Gender;
            ICollection<Attribute> nameAttributes1 = person1.Attributes.GetBestAttributes(AttributeType.Name);
            ICollection<Attribute> nameAttributes2 = person2.Attributes.GetBestAttributes(AttributeType.Name);

            foreach (NameAttribute nameAttribute1 in nameAttributes1)
            {
                // ComparisonInformation must hold a CompareEntity, as built by
                // CreateComparisonInformation; otherwise the cast throws.
                CompareEntity name1 = (CompareEntity) nameAttribute1.ComparisonInformation;

                foreach (NameAttribute nameAttribute2 in nameAttributes2)
                {
                    CompareEntity name2 = (CompareEntity) nameAttribute2.ComparisonInformation;
                    int score = ComputeNameScore(consolidationTable, gender, areSiblings, name1, name2, person1, person2);
                    if (score > bestscore)
                    {
                        bestscore = score;
                    }
                }
            }

            return bestscore;
        }

        ////////////////////////////////////////////////////////////////////////
        public void GetBestNames(AttributeCollection bestAttributes, ConsolidationTable consolidationTable, ICollection<Attribute> nameAttributes, Gender gender)
        {
            // Sorts the names by completeness, highest first. Any later name that scores above
            // ProbabilisticComparisonEngine.MinimumNameScore against an earlier kept name is
            // removed, and its sources are added to the kept one. The survivors are then added to
            // bestAttributes in order.
            if (nameAttributes != null)
            {
                // Order the names by complexity
                var orderedNames = new LinkedList<CompareEntity>();
                foreach (NameAttribute nameAttribute in nameAttributes)
                {
                    CompareEntity name = (CompareEntity) nameAttribute.ComparisonInformation;
                    var last = orderedNames.First;
                    // The >= comparison places a new name after existing names of equal
                    // completeness. For example, names with completeness 5, 8, 5 come out ordered
                    // 8, 5 (first), 5 (second).
                    while (last != null && last.Value.Completeness >= name.Completeness)
                    {
                        last = last.Next;
                    }

                    if (last != null)
                    {
                        orderedNames.AddBefore(last, name);
                    }
                    else
                    {
                        orderedNames.AddLast(name);
                    }
                }

                // Make sure everything that is included is not a subset of another name already included
                if (orderedNames.Count > 1)
                {
                    for (var last = orderedNames.First; last != null; last = last.Next)
                    {
                        var next = last.Next;
                        while (next != null)
                        {
                            // Passing null persons skips the spouse-surname test, so only the
                            // names themselves decide whether they merge.
                            var tempscore = ComputeNameScore(consolidationTable, gender, false, last.Value, next.Value, null, null);
                            if (tempscore > ProbabilisticComparisonEngine.MinimumNameScore)
                            {
                                last.Value.Attribute.Sources.AddRange(next.Value.Attribute.Sources);
                                // The iterator moves to the next node before the current one is
                                // removed, so the inner scan continues after it.
                                var temp = next;
                                next = next.Next;
                                orderedNames.Remove(temp);
                            }
                            else
                            {
                                next = next.Next;
                            }
                        }
                    }
                }

                foreach (CompareEntity name in orderedNames)
                {
                    bestAttributes.Add(name.Attribute);
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////
        private int ComputeNameScore(ConsolidationTable consolidationTable, Gender gender, bool areSiblings, CompareEntity name1, CompareEntity name2, Person person1, Person person2)
        {
            // Fresh comparers are built for every pair, so the Matched flags from earlier pairings
            // do not leak into this one.
            int score = 0;

            EntityComparer compare1 = new EntityComparer(name1);
            EntityComparer compare2 = new EntityComparer(name2);

            if (!areSiblings)
            {  // == false  means that we are testing a match between 2 potential matched individuals
                // Only positions present in both names are scored. The extra parts of a longer
                // name can still be reached through cross-matching.
                var minNamePart = Math.Min(name1.Parts.Length, name2.Parts.Length);
                var nameScores = new int[minNamePart];

                // CompareName always has at least a surname part, so the array has at least one
                // slot.
                nameScores[0] = ComputeSurnameScore(consolidationTable, compare1, compare2, gender, person1, person2);

                ComputeGivenNameScores(nameScores, minNamePart, compare1, compare2);

                // Runs after the given names so that it only fills positions still at 0 or below,
                // using the parts that remain unpaired.
                ComputeMismatchScores(nameScores, compare1, compare2);

                score = ComputeTotalNameScore(nameScores, compare1, compare2);
            }
            else
            {  // == true  means that we are testing a match between two sibilings 
                // Siblings are compared with a separate rule that ignores the surname, since their
                // given names are what must differ or agree.
                score = ComputeSiblingNameScore(compare1, compare2, gender);
            }

            return score;
        }

        ////////////////////////////////////////////////////////////////////////
        private int ComputeSurnameScore(ConsolidationTable consolidationTable, EntityComparer compare1, EntityComparer compare2, Gender gender, Person person1, Person person2)
        {
            // Tries name1's surname against name2, then name2's surname against name1. The second
            // direction matters because ComputeEntityPartScore returns 0 at once when this side's
            // part is already paired, and its cross-match scan only visits the other side's parts.
            int score = compare1.ComputeEntityPartScore(compare2, Weights.lastNameCompareIndex, true, LastNameCrossMatchPenalty);
            if (score <= 0)
            {
                score = compare2.ComputeEntityPartScore(compare1, Weights.lastNameCompareIndex, true, LastNameCrossMatchPenalty);
                // The spouse test runs only for female pairs with both persons known. GetBestNames
                // passes null persons, so it never reaches this test.
                if (person1 != null && person2 != null && score <= 0 && gender == Gender.Female)
                {
                    // Test if last name compared to being the spouse's last name

                    // First test husband's name
                    int spouseScore = GetBestSpouseSurname(consolidationTable, person1, compare2);
                    // First person1's spouses' surnames are compared with name2's surname, then
                    // person2's spouses' surnames with name1's surname.
                    if (spouseScore <= 0)
                    {
                        // Secondly test wife's name
                        spouseScore = GetBestSpouseSurname(consolidationTable, person2, compare1);
                    }

                    if (spouseScore > 0)
                    {
                        score = spouseScore;
                    }
                }
            }

            return score;
        }

        ////////////////////////////////////////////////////////////////////////
        private int GetBestSpouseSurname(ConsolidationTable consolidationTable, Person person, EntityComparer desiredNameCompare)
        {
            // Stays int.MinValue when the person has no marriages, or no spouse with a surname;
            // the caller treats that as no match.
            int bestScore = int.MinValue;
            if (person != null)
            {
                RelationCollection marriages = person.Marriages;
                foreach (FamilyRelation marriage in marriages)
                {
                    // The spouse is found through the marriage's family record and then looked up
                    // in the consolidation table; a spouse not present there is skipped.
                    SourceRecord spouseSourceRecord = marriage.FamilyId.GetSpouse(person.Source);
                    Person spouse = consolidationTable.GetPerson(spouseSourceRecord);
                    if (spouse != null)
                    {
                        NameAttribute spouseName = (NameAttribute) spouse.Attributes.GetBestAttribute(AttributeType.Name);
                        if (spouseName != null && spouseName.Surname != null)
                        {
                            // The spouse surname becomes a one-part entity of type Last. The
                            // gender passed does not matter, because the mapping ignores gender
                            // for surnames.
                            CompareEntityPart partLastSpouse = CompareName.CreateNameEntityPart(CompareName.NamePartType.Last, Gender.Female, new WordInfo(Weights.WeightTableType.Name, spouseName.Surname, weights, 0));
                            EntityComparer compareSpouse = new EntityComparer(new CompareEntityPart[] {partLastSpouse});

                            // Compares position 0 on both sides with no cross-matching. A positive
                            // result marks the desired name's surname as paired, so the mismatch
                            // pass leaves it alone.
                            int tempScore = compareSpouse.ComputeEntityPartScore(desiredNameCompare, 0, false, 0);

                            if (tempScore > bestScore)
                            {
                                bestScore = tempScore;
                            }
                        }
                    }
                }
            }

            return bestScore;
        }

        ////////////////////////////////////////////////////////////////////////
        private int ComputeTotalNameScore(int[] nameScores, EntityComparer compare1, EntityComparer compare2)
        {
            // Combines the part scores. Negative scores are doubled. When the surname agrees but
            // no given name does, every given-name score is doubled again. The total is the
            // surname plus the first name plus the best middle name. For example, [20, -5, 0]
            // becomes [20, -10, 0], then [20, -20, 0]; the sum is 0, which is raised to 1 because
            // one part agreed.
            bool anyPositive = false;
            bool nonZeroGiven = false;
            for (int i = 0; i < nameScores.Length; i++)
            {
                if (nameScores[i] > 0)
                {
                    anyPositive = true;
                }

                if (i > 0 && nameScores[i] > 0)
                {
                    nonZeroGiven = true;
                }

                // Disagreements count twice as much as agreements of the same weight.
                if (nameScores[i] < 0)
                {
                    nameScores[i] *= 2;
                }
            }

            // A surname-only agreement with every given name absent or disagreeing is pushed
            // further apart; negative given scores here end up at four times their original value.
            if (nameScores[Weights.lastNameCompareIndex] > 0 && !nonZeroGiven)
            {
                for (int i = 1; i < nameScores.Length; i++)
                {
                    nameScores[i] *= 2;
                }
            }

            // The surname is counted as-is; the first name is added when both names have one, and
            // the best middle when both have middles.
            int score = nameScores[Weights.lastNameCompareIndex];
            if (nameScores.Length > 1)
            {
                score += nameScores[Weights.firstNameCompareIndex];
            }

            if (nameScores.Length > 2)
            {
                int bestMiddleScore = 0;
                int bestMiddleIndex = -1;
                // A negative score replaces a best of 0, and any higher value replaces the current
                // best, so order matters. Middle scores 0 then -3 give -3, while -3 then 0 give 0,
                // and -8 then 6 give 6.
                for (int i = Weights.firstMiddleNameCompareIndex; i < nameScores.Length; i++)
                {
                    if (bestMiddleScore == 0 && nameScores[i] < 0)
                    {
                        bestMiddleScore = nameScores[i];
                        bestMiddleIndex = i;
                    }
                    else if (nameScores[i] > bestMiddleScore)
                    {
                        bestMiddleScore = nameScores[i];
                        bestMiddleIndex = i;
                    }
                }

                // When the surname agrees, the first name disagrees and the best middle agrees
                // only through an initial, that middle counts one tenth, minimum 1.
                // bestMiddleIndex is valid here because a positive best middle always sets it.
                if (bestMiddleScore > 0 && nameScores[Weights.lastNameCompareIndex] > 0 && nameScores[Weights.firstNameCompareIndex] < 0)
                {
                    if (compare1.Matched[bestMiddleIndex] && compare1.CompareParts[bestMiddleIndex].Word.isInitial || compare2.Matched[bestMiddleIndex] && compare2.CompareParts[bestMiddleIndex].Word.isInitial)
                    {
                        bestMiddleScore = bestMiddleScore / 10;
                        if (bestMiddleScore == 0)
                        {
                            bestMiddleScore = 1;
                        }
                    }
                }

                score += bestMiddleScore;
            }

            // No agreeing part at all doubles the total, negatives included.
            if (!anyPositive)
            {
                score *= 2;
            }

            // A total that cancels to 0 still counts as a weak match when any part agreed.
            if (score == 0 & anyPositive)
            {
                score = 1;
            }

            return score;
        }

        ////////////////////////////////////////////////////////////////////////
        private void ComputeGivenNameScores(int[] nameScores, int minNamePart, EntityComparer compare1, EntityComparer compare2)
        {
            // The first name is scored only when both names have one; each middle position is
            // scored only when both names have one there. Each position tries name1 against name2,
            // then name2 against name1, with the given-name cross-match penalty.
            if (minNamePart > 1)
            {
                nameScores[Weights.firstNameCompareIndex] = compare1.ComputeEntityPartScore(compare2, Weights.firstNameCompareIndex, true, GivenNameCrossMatchPenalty);
                if (nameScores[Weights.firstNameCompareIndex] <= 0)
                {
                    nameScores[Weights.firstNameCompareIndex] = compare2.ComputeEntityPartScore(compare1, Weights.firstNameCompareIndex, true, GivenNameCrossMatchPenalty);
                }
            }

            if (minNamePart > 2)
            {
                for (int i = Weights.firstMiddleNameCompareIndex; i < minNamePart; i++)
                {
                    nameScores[i] = compare1.ComputeEntityPartScore(compare2, i, true, GivenNameCrossMatchPenalty);
                    if (nameScores[i] <= 0)
                    {
                        nameScores[i] = compare2.ComputeEntityPartScore(compare1, i, true, GivenNameCrossMatchPenalty);
                    }
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////
        private int ComputeSiblingNameScore(EntityComparer compare1, EntityComparer compare2, Gender gender)
        {
            // Compares sibling given names with yes/no tests rather than weights. Each given part
            // of the shorter name is searched for in the longer name's given parts. A first name
            // found at another position scores 2, any other hit scores 1, and a miss scores -1.
            // The first-name and middle-name results are then mapped onto a small penalty scale
            // and added. Examples: first 1 and middle 1 give 2; first 1 and no middles give 1;
            // first -1 and middle 1 give -5; first 1 and middle -1 give -3; both -1 give -20.
            int minNamePart = Math.Min(compare1.CompareParts.Length, compare2.CompareParts.Length);
            int[] nameScores = new int[minNamePart];

            // Match the shortest one
            EntityComparer entityShorterName;
            EntityComparer entityLongerName;
            // On equal lengths, name1 is treated as the shorter one.
            if (minNamePart == compare1.CompareParts.Length)
            {
                entityShorterName = compare1;
                entityLongerName = compare2;
            }
            else
            {
                entityShorterName = compare2;
                entityLongerName = compare1;
            }

            // The loops start at position 1, so the surname never takes part in a sibling
            // comparison.
            for (int namePartPos = 1; namePartPos < nameScores.Length; namePartPos++)
            {
                if (!entityShorterName.Matched[namePartPos])
                {
                    for (int otherNamePartPos = 1; otherNamePartPos < entityLongerName.CompareParts.Length; otherNamePartPos++)
                    {
                        // The longer name's Matched flags are not checked, so one of its parts can
                        // satisfy several parts of the shorter name.
                        if (EntityComparer.ExactPartMatch(entityShorterName.CompareParts[namePartPos], entityLongerName.CompareParts[otherNamePartPos]))
                        {
                            // Middle positions always score 1. Only the first name can score 2,
                            // and only when it was found at a different position in the other
                            // name.
                            if (otherNamePartPos == namePartPos || namePartPos > Weights.firstNameCompareIndex)
                            {
                                nameScores[namePartPos] = 1;
                            }
                            else
                            {
                                nameScores[namePartPos] = 2;
                            }

                            entityShorterName.Matched[namePartPos] = true;
                            entityLongerName.Matched[otherNamePartPos] = true;
                            break;
                        }
                    }
                }
            }

            // Every unmatched position, including the unscored surname slot, becomes -1.
            for (int i = 0; i < nameScores.Length; i++)
            {
                if (nameScores[i] <= 0)
                {
                    nameScores[i] = -1;
                }
            }

            // The first-name result is 0 when the shorter name has no first name, otherwise 1, 2
            // or -1.
            int minGivenScore = 0;
            if (nameScores.Length > Weights.firstNameCompareIndex)
            {
                if (nameScores[Weights.firstNameCompareIndex] > 0)
                {
                    minGivenScore = nameScores[Weights.firstNameCompareIndex];
                }
                else if (nameScores[Weights.firstNameCompareIndex] < 0)
                {
                    minGivenScore = -1;
                }
            }

            // The first positive middle wins. When there is none, any middle present leaves -1,
            // because every remaining entry was set to -1 above.
            int minMiddleScore = 0;
            if (nameScores.Length > Weights.firstMiddleNameCompareIndex)
            {
                for (int i = Weights.firstMiddleNameCompareIndex; i < nameScores.Length; i++)
                {
                    if (nameScores[i] > 0)
                    {
                        minMiddleScore = nameScores[i];
                        break;
                    }

                    if (nameScores[i] < 0)
                    {
                        minMiddleScore = -1;
                    }
                }
            }

            // With the first name at 2 and a middle at -1, the middle becomes -4. The mirrored
            // case needs a middle score of 2, which the loop above never assigns.
            if (minGivenScore == -1 && minMiddleScore == 2 || minGivenScore == 2 && minMiddleScore == -1)
            {
                if (minGivenScore == -1)
                {
                    minGivenScore = -6;
                }
                else
                {
                    minMiddleScore = -4;
                }
            }

            // A missing first name costs -6, or -10 when the middle names also miss.
            if (minGivenScore < 0)
            {
                if (minMiddleScore < 0)
                {
                    minGivenScore = -10;
                }
                else
                {
                    minGivenScore = -6;
                }
            }

            // A missing middle costs -4, or -10 when the first name also misses.
            if (minMiddleScore < 0)
            {
                if (minGivenScore < 0)
                {
                    minMiddleScore = -10;
                }
                else
                {
                    minMiddleScore = -4;
                }
            }

            // We should not add double matches for siblings since we are just after any match at all for siblings
            if (minGivenScore == 2)
            {
                minGivenScore = 1;
            }

            if (minMiddleScore == 2)
            {
                minMiddleScore = 1;
            }

            // The result ranges from -20, when nothing matches, to 2, when both the first name and
            // a middle match.
            int score = minGivenScore + minMiddleScore;
            return score;
        }

        #endregion

        #region Date Comparison Methods

        ////////////////////////////////////////////////////////////////////////
        public int ComputeBestDateScore(AttributeType type, bool areSiblings, Person person1, Person person2)
        {
            // Find the best possible combination of dates for two people - Date types include BIRTH, MARRIAGE, DEATH
            int bestscore = int.MinValue;
            // Returns the best score over every pair of date attributes, or int.MinValue when
            // either person has none. The attributes of the requested type must be EventDate, or
            // the foreach cast throws. Event-specific weight tables are chosen from the first
            // person's date type.
            ICollection<Attribute> dateAttributes1 = person1.Attributes.GetBestAttributes(type);
            ICollection<Attribute> dateAttributes2 = person2.Attributes.GetBestAttributes(type);

            foreach (EventDate dateAttribute1 in dateAttributes1)
            {
                foreach (EventDate dateAttribute2 in dateAttributes2)
                {
                    int yearscore = 0;
                    // Non-sibling years use the weighted, era-aware rule. Sibling years only give
                    // +1 when equal, -1 when different, and 0 when either is missing.
                    if (areSiblings == false)
                    {
                        yearscore = ComputeYearScore(dateAttribute1.Date.Year, dateAttribute2.Date.Year, dateAttribute1.Type);
                    }
                    else
                    {
                        yearscore = 0;
                        if (dateAttribute1.Date.Year > 0 && dateAttribute2.Date.Year > 0)
                        {
                            if (dateAttribute1.Date.Year == dateAttribute2.Date.Year)
                            {
                                yearscore = 1;
                            }
                            else
                            {
                                yearscore = -1;
                            }
                        }
                    }

                    int monthscore = ComputeMonthScore(dateAttribute1.Date.Month, dateAttribute2.Date.Month, dateAttribute1.Type);
                    int dayscore = ComputeDayScore(dateAttribute1.Date.Day, dateAttribute2.Date.Day, dateAttribute1.Type);
                    int score = 0;
                    // For siblings, only the signs count: year +1/-2, month +1/-1, day +1/-1. When
                    // all three disagree, the sum -4 becomes (-4 - 2) * 2 = -12.
                    if (areSiblings)
                    {
                        if (yearscore > 0)
                        {
                            score = score + 1;
                        }
                        else if (yearscore < 0)
                        {
                            score = score - 2;
                        }

                        if (monthscore > 0)
                        {
                            score = score + 1;
                        }
                        else if (monthscore < 0)
                        {
                            score = score - 1;
                        }

                        if (dayscore > 0)
                        {
                            score = score + 1;
                        }
                        else if (dayscore < 0)
                        {
                            score = score - 1;
                        }

                        if (yearscore < 0 && monthscore < 0 && dayscore < 0)
                        {
                            score = score - 2;
                            score = score * 2;
                        }
                    }
                    else
                    {
                        // The weighted parts are summed and doubled when all three disagree. For
                        // example, -10, -4 and -3 give -17, which becomes -34.
                        score = yearscore + monthscore + dayscore;
                        if (yearscore < 0 && monthscore < 0 && dayscore < 0)
                        {
                            score = score * 2;
                        }
                    }

                    if (score > bestscore)
                    {
                        bestscore = score;
                    }
                }
            }

            return bestscore;
        }

        ////////////////////////////////////////////////////////////////////////
        private int ComputeYearScore(int year1, int year2, EventType eventType)
        {
            // The era limits used below. Dates whose earlier year is 1960 or later are judged
            // strictly, and dates whose earlier year is 1700 or earlier are judged loosely.
            int oldestYear = 1960;
            int youngestYear = 1700;

			int score = 0;
            // The event type's int value indexes the table array, so each event type needs an
            // entry.
            Weights.DateWeightType yearWeightTable = Weights.YearWeightTables[(int) eventType];

            // If either year is zero like in both are equal to zero, then we do not score the dates since the event was not *stand alone* 
            if (year1 <= 0 || year2 <= 0)
            {
                score = 0;
            }
            else if (year1 == year2)
            {
                score = weights.GetDateWeight(year1, yearWeightTable);
            }
            else
            {
                // Two years that differ are scored from the integer mean of their weights. For
                // example, weights 30 and 24 give 27.
                int absYearDiff = Math.Abs(year1 - year2);
                int youngestYear2 = Math.Min(year1, year2);
                int avgWeight = (weights.GetDateWeight(year1, yearWeightTable) + weights.GetDateWeight(year2, yearWeightTable)) / 2;

                // The tests run in order. A gap over 20 years costs -2 * avg. Next, a year ending
                // in 0 (often a rounded estimate) gives avg / 3 within 10 years and -avg
                // otherwise, whatever the era. Only after that is the era checked. For example,
                // 1840 against 1845 with avg 27 gives 9.
                if (absYearDiff > 20)
                {
                    score = -2 * avgWeight;
                }
                else if (year1 - year1 / 10 * 10 == 0 || year2 - year2 / 10 * 10 == 0)
                {
                    if (absYearDiff <= 10)
                    {
                        score = avgWeight / 3;
                    }
                    else
                    {
                        score = -1 * avgWeight;
                    }
                }
                else if (youngestYear2 >= oldestYear)
                {
                    // Recent dates: one year apart gives half the weight; any larger gap is a
                    // disagreement.
                    if (absYearDiff == 1)
                    {
                        score = avgWeight / 2;
                    }
                    else if (absYearDiff <= 10)
                    {
                        score = -1 * avgWeight;
                    }
                    else
                    {
                        score = -2 * avgWeight;
                    }
                }
                else if (youngestYear2 <= youngestYear)
                {
                    // Early dates: up to 5 years apart gives 2/5 of the weight and up to 10 years
                    // gives 1/5, because early records are less exact.
                    if (absYearDiff <= 5)
                    {
                        score = avgWeight * 2 / 5;
                    }
                    else if (absYearDiff <= 10)
                    {
                        score = avgWeight / 5;
                    }
                    else
                    {
                        score = -1 * avgWeight;
                    }
                }
                else if (absYearDiff == 1)
                {
                    // Middle era: 1 year apart gives 2/3, 2 years gives 1/2, and 3 to 10 years
                    // gives -1/2 of the weight. For example, 1843 against 1845 with avg 27 gives
                    // 13.
                    score = avgWeight * 2 / 3;
                }
                else if (absYearDiff == 2)
                {
                    score = avgWeight / 2;
                }
                else if (absYearDiff <= 10)
                {
                    score = -1 * avgWeight / 2;
                }
                else
                {
                    score = -1 * avgWeight;
                }
            }

            return score;
        }

        ////////////////////////////////////////////////////////////////////////
        private int ComputeMonthScore(int month1, int month2, EventType eventType)
        {
            int score = 0;
            // A missing or out-of-range month on either side is neutral.
            if (month1 <= 0 || month1 > 12 || month2 <= 0 || month2 > 12)
            {
                score = 0;
            }
            else
            {
                Weights.DateWeightType monthWeightTable = Weights.MonthWeightTables[(int) eventType];
                if (month1 == month2)
                {
                    score = weights.GetDateWeight(month1, monthWeightTable);
                }
                else
                {
                    // Differing months cost the integer mean of both weights. For example, weights
                    // 6 and 9 give -(15 / 2) = -7.
                    score = -1 * ((weights.GetDateWeight(month1, monthWeightTable) + weights.GetDateWeight(month2, monthWeightTable)) / 2);
                }
            }

            return score;
        }

        ////////////////////////////////////////////////////////////////////////
        private int ComputeDayScore(int day1, int day2, EventType eventType)
        {
            int score = 0;
            // Only the range 1 to 31 is checked; the month is not used to validate the day. Equal
            // days give the day's weight and differing days give minus the mean weight, as with
            // months.
            if (day1 <= 0 || day1 > 31 || day2 <= 0 || day2 > 31)
            {
                score = 0;
            }
            else
            {
                Weights.DateWeightType dayWeightTable = Weights.DayWeightTables[(int) eventType];
                if (day1 == day2)
                {
                    score = weights.GetDateWeight(day1, dayWeightTable);
                }
                else
                {
                    score = -1 * ((weights.GetDateWeight(day1, dayWeightTable) + weights.GetDateWeight(day2, dayWeightTable)) / 2);
                }
            }

            return score;
        }

        #endregion

        #region Attribute Methods

        ////////////////////////////////////////////////////////////////////////
        public void GetBestAttributes(AttributeCollection bestAttributes, ICollection<Attribute> attributes)
        {
            // Orders the attributes by their own Completeness, highest first, with ties kept in
            // arrival order. Any later attribute that IsAttributeSubset judges covered by an
            // earlier kept one is dropped, and its sources are added to the kept one. With two or
            // more attributes they must all be dates or all places; other types throw in
            // IsAttributeSubset.
            if (attributes != null)
            {
                // Order the attributes so that more complete ones are first
                var orderedAttributes = new LinkedList<Attribute>();
                foreach (Attribute attribute in attributes)
                {
                    var last = orderedAttributes.First;
                    while (last != null && last.Value.Completeness >= attribute.Completeness)
                    {
                        last = last.Next;
                    }

                    if (last != null)
                    {
                        orderedAttributes.AddBefore(last, attribute);
                    }
                    else
                    {
                        orderedAttributes.AddLast(attribute);
                    }
                }

                // Make sure everything that is included is not a subset of another attribute
                if (orderedAttributes.Count > 0)
                {
                    for (var last = orderedAttributes.First; last != null; last = last.Next)
                    {
                        var next = last.Next;
                        while (next != null)
                        {
                            // The earlier, more complete attribute is always the first argument,
                            // so the later one is tested as the less specific side.
                            if (IsAttributeSubset(last.Value, next.Value))
                            {
                                last.Value.Sources.AddRange(next.Value.Sources);
                                var temp = next;
                                next = next.Next;
                                orderedAttributes.Remove(temp);
                            }
                            else
                            {
                                next = next.Next;
                            }
                        }
                    }

                    foreach (Attribute attribute in orderedAttributes)
                    {
                        bestAttributes.Add(attribute);
                    }
                }
            }
        }

        #endregion

        #region Place Comparison Methods

        ////////////////////////////////////////////////////////////////////////
        public int ComputePlaceScore(ConsolidationTable consolidationTable, AttributeType type, bool areSiblings, Person person1, Person person2)
        {
            int score = 0;
            // Places are not compared for siblings, so the score stays 0.
            if (!areSiblings)
            {
                // Find the best possible combination of places for two people - Each person can have multiple place attributes
                score = int.MinValue;
                // The score starts at int.MinValue and stays there when either person has no place
                // of this type.
                ICollection <Attribute> placeAttributes1 = person1.Attributes.GetBestAttributes(type);
                ICollection <Attribute> placeAttributes2 = person2.Attributes.GetBestAttributes(type);
                foreach (EventPlace placeAttribute1 in placeAttributes1)
                {
                    CompareEntity place1 = (CompareEntity) placeAttribute1.ComparisonInformation;
                    foreach (EventPlace placeAttribute2 in placeAttributes2)
                    {
                        CompareEntity place2 = (CompareEntity)placeAttribute2.ComparisonInformation;

			            EntityComparer compare1 = new EntityComparer(place1);
			            EntityComparer compare2 = new EntityComparer(place2);

                        // Both entities are ComparePlace objects with exactly four parts (city,
                        // county, state, country), so the same indexes fit both and the fixed 4s
                        // below.
                        int[] placeScores = new int[place1.Parts.Length];
                        for (int i = 0; i < place1.Parts.Length; i++)
                        {
                            // Compute the normal match
                            if (place1.Parts[i].Word.text.Length == 1 || place2.Parts[i].Word.text.Length == 1)
                            {
                                // A one-letter part is not scored here, but it still has a 0
                                // score, so the mismatch pass below rescores it.
                                placeScores[i] = 0;
                            }
                            else
                            {
                                // Each jurisdiction is scored only against the same jurisdiction;
                                // with cross-matching off, the penalty is not used.
                                placeScores[i] = compare1.ComputeEntityPartScore(compare2, i, false, PlaceCrossMatchPenalty);
                            }
                        }

                        // Jurisdictions with no positive score are paired with the remaining
                        // parts, which turns disagreements into negative scores.
                        ComputeMismatchScores(placeScores, compare1, compare2);
                        // Adjust state since sometimes only state records are out there
                        if (placeScores[2] > 0 && placeScores[2] > Weights.defaultWeight)
                        {
                            // A state match above the default weight keeps 75%. For example, 40
                            // becomes 30.
                            placeScores[2] = (int)(placeScores[2] * .75);
                        }

                        int tempScore = 0;
                        bool scoreFound = false;
                        int lastRequiredScorePos = -1;

                        // Scans from country down to city until the first disagreement,
                        // remembering the most specific agreeing jurisdiction on the way. Zeros do
                        // not stop the scan: [10, 0, 0, 4] ends at city (10), while [-5, 8, 6, 4]
                        // stops at county (8).
                        for (int i = placeScores.Length - 1; i >= 0; i--)
                        {
                            if (placeScores[i] > 0)
                            {
                                scoreFound = true;
                                lastRequiredScorePos = i;
                            }
                            else if (placeScores[i] < 0)
                            {
                                break;
                            }
                        }

                        // With no agreement reached from the top, everything after the first
                        // disagreement is cleared. For example, [5, -3, 0, 0] keeps city 5 and
                        // county -3 and gives 2.
                        if (!scoreFound)
                        {
                            for (int i = 0; i < 4; i++)
                            {
                                if (placeScores[i] < 0)
                                {
                                    for (int j = i + 1; j < 4; j++)
                                    {
                                        placeScores[j] = 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With an agreement, only the most specific agreeing jurisdiction
                            // counts; all others are cleared, so [10, 8, 6, 4] gives 10.
                            for (int i = lastRequiredScorePos + 1; i < 4; i++)
                            {
                                placeScores[i] = 0;
                            }

                            for (int i = 0; i < lastRequiredScorePos; i++)
                            {
                                placeScores[i] = 0;
                            }
                        }

                        for (int i = 0; i < placeScores.Length; i++)
                        {
                            tempScore += placeScores[i];
                        }

                        // The best pair of places wins.
                        if (tempScore > score)
                        {
                            score = tempScore;
                        }
                    }
                }
            }

            return score;
        }

        ////////////////////////////////////////////////////////////////////////
        private class ComparePlace : CompareEntity
        {
            /// <summary>
            /// Always builds four parts in the order city, county, state, country, matching
            /// PlaceJurisdictions. A missing jurisdiction becomes an empty word with id 0, which
            /// compares as 0 and counts as unknown for completeness.
            /// </summary>
            public ComparePlace(EventPlace place, Weights weights) : base(place)
            {
                parts = new ComparePlacePart[4];
                PlaceInfo bestPlace = place.Place.BestPlace;

                if (bestPlace.City != null && bestPlace.City.Text != null)
                {
                    parts[0] = new ComparePlacePart(place.Type, PlaceJurisdictions.City, new WordInfo(Weights.WeightTableType.Place, bestPlace.City.Text, weights, bestPlace.City.Id), bestPlace.City);
                }
                else
                {
                    parts[0] = new ComparePlacePart(place.Type, PlaceJurisdictions.City, new WordInfo(Weights.WeightTableType.Place, "", weights, 0), null);
                }

                if (bestPlace.County != null && bestPlace.County.Text != null)
                {
                    parts[1] = new ComparePlacePart(place.Type, PlaceJurisdictions.County, new WordInfo(Weights.WeightTableType.Place, bestPlace.County.Text, weights, bestPlace.County.Id), bestPlace.County);
                }
                else
                {
                    parts[1] = new ComparePlacePart(place.Type, PlaceJurisdictions.County, new WordInfo(Weights.WeightTableType.Place, "", weights, 0), null);
                }

                if (bestPlace.State != null && bestPlace.State.Text != null)
                {
                    parts[2] = new ComparePlacePart(place.Type, PlaceJurisdictions.State, new WordInfo(Weights.WeightTableType.Place, bestPlace.State.Text, weights, bestPlace.State.Id), bestPlace.State);
                }
                else
                {
                    parts[2] = new ComparePlacePart(place.Type, PlaceJurisdictions.State, new WordInfo(Weights.WeightTableType.Place, "", weights, 0), null);
                }

                if (bestPlace.Country != null && bestPlace.Country.Text != null)
                {
                    parts[3] = new ComparePlacePart(place.Type, PlaceJurisdictions.Country, new WordInfo(Weights.WeightTableType.Place, bestPlace.Country.Text, weights, bestPlace.Country.Id), bestPlace.Country);
                }
                else
                {
                    parts[3] = new ComparePlacePart(place.Type, PlaceJurisdictions.Country, new WordInfo(Weights.WeightTableType.Place, "", weights, 0), null);
                }
            }

            private class ComparePlacePart : CompareEntityPart
            {
                /// <summary>
                /// The part type comes from the event type and jurisdiction. A nonzero weight
                /// carried by the place part replaces the table weight at that type in the word's
                /// raw-text weight set.
                /// </summary>
                public ComparePlacePart(EventType eventType, PlaceJurisdictions placeJurisdiction, WordInfo word, PlacePartInfo placePart) : base(MapToPlaceWeightType(eventType, placeJurisdiction), word)
                {
                    if (placePart != null && placePart.Weight != 0)
                    {
                        Word.weightSet[0].PutWeight(PartType, placePart.Weight);
                    }
                }

                /// <summary>
                /// Rows are indexed by the event type's int value and columns by jurisdiction. Row
                /// 0 uses birth weights and rows 1 to 3 all use death weights. An event type
                /// outside 0 to 3 throws IndexOutOfRangeException.
                /// </summary>
                private static Weights.PlaceWeightType[][] PlaceConversionTable = {new[] {Weights.PlaceWeightType.BirthCity, Weights.PlaceWeightType.BirthCounty, Weights.PlaceWeightType.BirthState, Weights.PlaceWeightType.BirthCountry}, new[] {Weights.PlaceWeightType.DeathCity, Weights.PlaceWeightType.DeathCounty, Weights.PlaceWeightType.DeathState, Weights.PlaceWeightType.DeathCountry}, new[] {Weights.PlaceWeightType.DeathCity, Weights.PlaceWeightType.DeathCounty, Weights.PlaceWeightType.DeathState, Weights.PlaceWeightType.DeathCountry}, new[] {Weights.PlaceWeightType.DeathCity, Weights.PlaceWeightType.DeathCounty, Weights.PlaceWeightType.DeathState, Weights.PlaceWeightType.DeathCountry}};

                private static int MapToPlaceWeightType(EventType eventType, PlaceJurisdictions partType)
                {
                    Weights.PlaceWeightType type = PlaceConversionTable[(int) eventType][(int) partType];
                    return (int) type;
                }
            }

            /// <summary>
            /// The order must match the table columns and ComputePlaceScore's use of index 2 for
            /// state.
            /// </summary>
            public enum PlaceJurisdictions
            {
                City,
                County,
                State,
                Country
            }
        }

        #endregion

        #region Domain-Specific Methods

        ////////////////////////////////////////////////////////////////////////
        private class CompareName : CompareEntity
        {
            public enum NamePartType
            {
                Last,
                First,
                Middle
            }

            /// <summary>
            /// Given names beyond the sixth are dropped, so a name has at most seven parts.
            /// </summary>
            private const int MAXGIVENNAMES = 6;

            /// <summary>
            /// Part 0 is always the surname, empty when there is none. Part 1 is the first given
            /// name and the rest are middle names. A name with no given names has only the surname
            /// part. Gender decides the weight type of the given-name parts.
            /// </summary>
            public CompareName(NameAttribute name, Gender gender, Weights weights) : base(name)
            {
                string[] givenNames;
                string surname;
                CleanNames(name, out givenNames, out surname);

                if (givenNames != null && givenNames.Length != 0)
                {
                    parts = new CompareNamePart[1 + givenNames.Length];
                }
                else
                {
                    parts = new CompareNamePart[1];
                }

                if (surname != null)
                {
                    parts[0] = new CompareNamePart(NamePartType.Last, gender, new WordInfo(Weights.WeightTableType.Name, surname, weights, 0));
                }
                else
                {
                    parts[0] = new CompareNamePart(NamePartType.Last, gender, new WordInfo(Weights.WeightTableType.Name, "", weights, 0));
                }

                if (givenNames != null && givenNames.Length != 0)
                {
                    parts[1] = new CompareNamePart(NamePartType.First, gender, new WordInfo(Weights.WeightTableType.Name, givenNames[0], weights, 0));
                    for (int i = 1; i < givenNames.Length; i++)
                    {
                        parts[i + 1] = new CompareNamePart(NamePartType.Middle, gender, new WordInfo(Weights.WeightTableType.Name, givenNames[i], weights, 0));
                    }
                }
            }

            public static CompareEntityPart CreateNameEntityPart(NamePartType partType, Gender gender, WordInfo wordInfo)
            {
                return new CompareNamePart(partType, gender, wordInfo);
            }

            public override string ToString()
            {
                return Attribute + " (" + Completeness + ")";
            }

            /// <summary>
            /// Normalises a name before it is split into parts. Surname prefixes are glued to the
            /// following word, and prefixes at the end of the given names move onto the front of
            /// the surname. Other given-name prefixes are glued to the next given name. The given
            /// names are then capped at six, and each is mapped to its nickname equivalent. Prefix
            /// and nickname lookups use the lowercased word, while the stored text keeps its case.
            /// </summary>
            private static void CleanNames(NameAttribute name, out string[] givenNames, out string surname)
            {
                surname = null;
                givenNames = null;
                if (name.Surname != null && name.Surname.Length > 0)
                {
                    // Working from right to left lets a chain of prefixes collapse into one word.
                    // If "van" and "der" were both prefixes, "van der berg" would become
                    // "vanderberg".
                    string[] surnames = name.Surname.Split(' ');
                    if (surnames.Length > 1)
                    {
                        for (int i = surnames.Length - 1; i >= 0; i--)
                        {
                            string prefix = (string)Weights.NamePrefixes[surnames[i].ToLower()];
                            if (prefix != null && i < surnames.Length - 1)
                            {
                                surnames[i] = surnames[i] + surnames[i + 1];
                                surnames[i + 1] = "";
                            }
                        }

                        // Rejoins the remaining non-empty words with single spaces; the first one
                        // starts the surname.
                        for (int i = 0; i < surnames.Length; i++)
                        {
                            if (!surnames[i].Equals(""))
                            {
                                if (surname == null || surname.Length == 0)
                                {
                                    surname = surnames[i];
                                    continue;
                                }

                                surname = surname + " " + surnames[i];
                            }
                        }
                    }
                    else
                    {
                        // A single-word surname is used unchanged.
                        surname = surnames[0];
                    }
                }

                int givenNameSize = 0;
                if (name.GivenName != null)
                {
                    givenNames = name.GivenName.Split(' ');
                    givenNameSize = givenNames.Length;
                    // Only prefixes at the very end move to the surname; the loop stops at the
                    // first non-prefix. Concatenating onto a null surname yields just the prefix.
                    for (int i = givenNames.Length - 1; i >= 0; i--)
                    {
                        string prefix = (string)Weights.NamePrefixes[givenNames[i].ToLower()];
                        if (prefix == null)
                        {
                            break;
                        }

                        surname = givenNames[i] + surname;
                        givenNames[i] = "";

                        givenNameSize--;
                    }

                    // A prefix followed by a non-empty word merges into it. With "de" a prefix,
                    // "Maria de Jesus" becomes "Maria", "", "deJesus".
                    for (int i = 0; i < givenNames.Length; i++)
                    {
                        string prefix = (string)Weights.NamePrefixes[givenNames[i].ToLower()];
                        if (prefix != null && i + 1 < givenNames.Length && givenNames[i + 1].Length > 0)
                        {
                            givenNames[i + 1] = givenNames[i] + givenNames[i + 1];
                            givenNames[i] = "";

                            givenNameSize--;
                        }
                    }

                    // Capping the count also triggers the compaction below, which keeps only the
                    // first six non-empty names.
                    if (givenNameSize > MAXGIVENNAMES)
                    {
                        givenNameSize = MAXGIVENNAMES;
                    }

                    // Compaction runs only when words were removed or capped. Empty entries
                    // produced by consecutive spaces otherwise stay in place and become unknown
                    // parts.
                    if (givenNameSize != givenNames.Length)
                    {
                        int pos = 0;
                        string[] nameTemp = new string[givenNameSize];
                        for (int i = 0; i < givenNames.Length; i++)
                        {
                            if (!givenNames[i].Equals(""))
                            {
                                nameTemp[pos] = givenNames[i];
                                pos++;
                                if (pos >= givenNameSize)
                                {
                                    break;
                                }
                            }
                        }

                        givenNames = nameTemp;
                    }

                    // Convert names to the nicknames equivalent
                    for (int i = 0; i < givenNames.Length; i++)
                    {
                        // A missing nickname lookup returns null, and the name is kept.
                        string mappedNickname = (string)Weights.NickNames[givenNames[i].ToLower()];
                        if (mappedNickname != null)
                        {
                            givenNames[i] = mappedNickname;
                        }
                    }
                }
            }

            private class CompareNamePart : CompareEntityPart
            {
                public CompareNamePart(NamePartType namePartType, Gender gender, WordInfo word) : base(MapNamePartToNameWeightType(namePartType, gender), word)
                {
                }

                /// <summary>
                /// Surnames use one weight type regardless of gender. First and middle names pick
                /// the male, female or unknown variant.
                /// </summary>
                private static int MapNamePartToNameWeightType(NamePartType namePartType, Gender gender)
                {

                    Weights.NameWeightType type = Weights.NameWeightType.Last;
                    if (namePartType == NamePartType.Last)
                    {
                        type = Weights.NameWeightType.Last;
                    }
                    else if (namePartType == NamePartType.First)
                    {
                        if (gender == Gender.Male)
                        {
                            type = Weights.NameWeightType.MaleFirst;
                        }
                        else if (gender == Gender.Female)
                        {
                            type = Weights.NameWeightType.FemaleFirst;
                        }
                        else
                        {
                            type = Weights.NameWeightType.UnknownFirst;
                        }
                    }
                    else
                    {
                        if (gender == Gender.Male)
                        {
                            type = Weights.NameWeightType.MaleMiddle;
                        }
                        else if (gender == Gender.Female)
                        {
                            type = Weights.NameWeightType.FemaleMiddle;
                        }
                        else
                        {
                            type = Weights.NameWeightType.UnknownMiddle;
                        }
                    }

                    return (int) type;
                }
            }
        }

        #endregion

        #region Attribute Support Methods

        ////////////////////////////////////////////////////////////////////////
        private void ComputeMismatchScores(int[] scores, EntityComparer compare1, EntityComparer compare2)
        {
            // Fills in every score at or below 0 by pairing leftover parts. The unpaired side
            // becomes left, preferring compare1. It is compared with the same position when that
            // is free, otherwise with the first free part of the other side. Both parts are marked
            // paired whatever the result, so each leftover part is used once. The raw
            // ComputeEntityMatch value is stored, so a disagreement becomes negative and an empty
            // or unknown part becomes 0. If the other side has no free part, the score is left
            // unchanged.
            for (int i = 0; i < scores.Length; i++)
            {
                if (scores[i] <= 0)
                {
                    EntityComparer left;
                    EntityComparer right;
                    // When compare1's part is already paired, compare2 becomes left, even if its
                    // part is paired too.
                    if (!compare1.Matched[i])
                    {
                        left = compare1;
                        right = compare2;
                    }
                    else
                    {
                        left = compare2;
                        right = compare1;
                    }

                    // The other entity has this part not matched
                    if (!right.Matched[i])
                    {
                        // Not matched so compare this position against this position
                        scores[i] = left.ComputeEntityMatch(i, right, i);
                        // Marked even when the score is negative, so a later position cannot reuse
                        // this part.
                        left.Matched[i] = true;
                        right.Matched[i] = true;
                    }
                    else
                    {
                        // Find next match
                        for (int pos = 0; pos < right.CompareParts.Length; pos++)
                        {
                            if (!right.Matched[pos])
                            {
                                // The first free part is taken whether it agrees or not; no search
                                // for a better one is made.
                                scores[i] = left.ComputeEntityMatch(i, right, pos);
                                left.Matched[i] = true;
                                right.Matched[pos] = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////
        private bool IsAttributeSubset(Attribute attribute, Attribute compareAttribute)
        {
            // compareAttribute must be the same kind as attribute, or the cast throws. It is the
            // later, less complete attribute from GetBestAttributes.
            if (attribute is EventDate)
            {
                EventDate dateAttribute1 = (EventDate) attribute;
                EventDate dateAttribute2 = (EventDate) compareAttribute;
                // Dates: the years must be equal, and the compared date's month and day must
                // either match or be 0. So 1850-03-12 covers 1850-03-00 and 1850-00-00, but not
                // 1850-04-12.
                if (dateAttribute2.Date.Year == dateAttribute1.Date.Year)
                {
                    if (dateAttribute2.Date.Month == dateAttribute1.Date.Month || dateAttribute2.Date.Month == 0)
                    {
                        return dateAttribute2.Date.Day == dateAttribute1.Date.Day || dateAttribute2.Date.Day == 0;
                    }
                }
            }
            else if (attribute is EventPlace)
            {
                PlaceInfo bestPlace1 = ((EventPlace) attribute).Place.BestPlace;
                PlaceInfo bestPlace2 = ((EventPlace) compareAttribute).Place.BestPlace;
                // Both sides need a country. Each level agrees by equal nonzero id on the compared
                // side, or by equal text.
                if (bestPlace1.Country != null && bestPlace2.Country != null)
                {
                    if (bestPlace2.Country.Id != 0 && bestPlace2.Country.Id == bestPlace1.Country.Id || bestPlace2.Country.Text == bestPlace1.Country.Text)
                    {
                        // At state, county and city, a missing level on either side counts as
                        // agreeing, so a coarser place is covered by a finer one in the same
                        // country. Text is compared with the case-sensitive string equality
                        // operator.
                        if (bestPlace2.State == null || bestPlace1.State == null || bestPlace2.State.Id != 0 && bestPlace2.State.Id == bestPlace1.State.Id || bestPlace2.State.Text == bestPlace1.State.Text)
                        {
                            if (bestPlace2.County == null || bestPlace1.County == null || bestPlace2.County.Id != 0 && bestPlace2.County.Id == bestPlace1.County.Id || bestPlace2.County.Text == bestPlace1.County.Text)
                            {
                                return bestPlace2.City == null || bestPlace1.City == null || (bestPlace2.City.Id != 0 && bestPlace2.City.Id == bestPlace1.City.Id || bestPlace2.City.Text == bestPlace1.City.Text);
                            }
                        }
                    }
                }
            }
            else
            {
                // Only dates and places support the subset test; any other attribute type raises a
                // general Exception.
                throw new Exception(ProjectStrings.GivenAttributeType + attribute.GetType() + ProjectStrings.IsNotAvailableForSubsetComparison);
            }

            return false;
        }

        #endregion

    }
}
