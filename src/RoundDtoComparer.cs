/*
 * Defines value equality for RoundDTO objects so they can be compared or grouped in hash-based
 * collections. Equals compares eight fields, and GetHashCode mixes the same fields except
 * SessionGuid.
 */
namespace BellaLin.Quavovio.DataConnectorClasses {
    using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;
    using System.Collections.Generic;

    public class RoundDtoComparer: IEqualityComparer<RoundDTO> {
        public bool Equals(RoundDTO first, RoundDTO second) {
            // The same reference, including two nulls, is equal without reading any fields.
            if ( first == second ) {
                return true;
            }
            if ( first == null && second == null ) {
                return true;
            }
            if ( first == null || second == null ) {
                return false;
            }
            return first.SessionGuid == second.SessionGuid
                   && first.SectionLetters == second.SectionLetters
                   && first.RoundNumber == second.RoundNumber
                   && first.TableNumber == second.TableNumber
                   && first.PairNS == second.PairNS
                   && first.PairEW == second.PairEW
                   && first.LowBoardNumber == second.LowBoardNumber
                   && first.HighBoardNumber == second.HighBoardNumber;
        }

        public int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] RoundDTO round) {
            // This is a weighted sum of the integer fields plus the section's hash. Rounds that
            // differ only in SessionGuid share a hash but still compare unequal. A null
            // SectionLetters throws here.
            return round.RoundNumber * 3
                + round.TableNumber * 7
                + round.PairNS * 11
                + round.PairEW * 13
                + round.LowBoardNumber * 17
                + round.HighBoardNumber * 19
                + round.SectionLetters.GetHashCode();
        }
    }
}
