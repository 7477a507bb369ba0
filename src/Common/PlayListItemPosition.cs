namespace DMCStack.Common {
    using System;
    
    
    /// <summary>
    /// This class contains a Duration, and a TimeSpan position, withing the Item
    /// </summary>
    public class PlayListItemPosition {
        
        private System.TimeSpan _Duration;
        
        private System.TimeSpan _Position;

        /// <summary>
        /// Obtain the total Duration of this item
        /// </summary>
        public System.TimeSpan Duration {
            get {
                return this._Duration;
            }
            set {
                this._Duration = value;
            }
        }
        
        /// <summary>
        /// Obtain the Position of PlayBack in Item
        /// </summary>
        public System.TimeSpan Position {
            get {
                return this._Position;
            }
            set {
                this._Position = value;
            }
        }
        
        /// <summary>
        /// Neither value is range-checked, so a negative value or a position past the duration is
        /// stored as given.
        /// </summary>
        public PlayListItemPosition(System.TimeSpan duration, System.TimeSpan position) {
            this._Duration = duration;
            this._Position = position;
        }
    }
}
