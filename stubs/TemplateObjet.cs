// Stand-in for the maker's "TemplateObjet" library: a traitment that keeps its registered sub-traitments.
using System.Collections.Generic;

namespace TemplateObjet {
    public class ProgressTraitment {
        private readonly string _Name;
        private readonly HashSet<ProgressTraitment> _Children = new HashSet<ProgressTraitment>();

        public ProgressTraitment(string name) {
            _Name = name;
        }

        /// <summary>
        /// Faux lorsque ce traitement est déjà enregistré
        /// </summary>
        public bool Register(ProgressTraitment traitment) {
            lock (_Children) {
                return _Children.Add(traitment);
            }
        }

        public void Unregister(ProgressTraitment traitment) {
            lock (_Children) {
                _Children.Remove(traitment);
            }
        }

        public override string ToString() {
            return _Name;
        }
    }
}
