/*
 * Keeps one static list shared across the whole process.
 */
using Broker.core.Models;
using System.Collections.Generic;

namespace Broker.core
{
    public class TempStorage
    {
        /// <summary>
        /// Stays null until some code assigns it, since it has no initializer.
        /// </summary>
        public static List<ThirdLegPendingValidation> ThirdLegPendingValidations;
    }
}
