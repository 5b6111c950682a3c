using System;
using System.Collections.Generic;
using DataAcquisition.Models;

namespace DataAcquisition.Processing
{
    /// <summary>
    /// Pipeline de traitement de signal
    /// Enchaîne les processeurs dans l'ordre
    /// </summary>
    public class SignalProcessingPipeline
    {
        private readonly List<ISignalProcessor> _processors = new();

        /// <summary>
        /// Obtient le nombre de processeurs dans le pipeline.
        /// </summary>
        public int ProcessorCount => _processors.Count;

        public bool IsEmpty => _processors.Count == 0;

        /// <summary>
        /// Ajouter un processeur au pipeline
        /// </summary>
        public void AddProcessor(ISignalProcessor processor)
        {
            _processors.Add(processor);
        }

        /// <summary>
        /// Traiter les données à travers le pipeline
        /// </summary>
        public SignalData Process(SignalData input)
        {
            SignalData current = input;

            foreach ( var processor in _processors )
            {
                // If any processor throws, the untouched input is returned and every earlier
                // step's result is dropped, so the output is never partially processed.
                try
                {
                    current = processor.Process(current);
                }
                catch ( Exception )
                {
                    // En cas d'erreur, retourner les données d'entrée non traitées
                    return input;
                }
            }

            return current;
        }

        /// <summary>
        /// Retirer tous les processeurs du pipeline
        /// </summary>
        public void Clear()
        {
            _processors.Clear();
        }
    }
}
