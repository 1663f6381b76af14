/*
 * Gets the converting service for TConverter from FeaturesFactory, then uses reflection to call
 * its Execute method closed over TFeatureModel, passing args through and casting the result to the
 * model type.
 */
using System;
using System.Reflection;
using Gizmo.Server;

namespace FeatureManagerLib
{
    public class ClientFeatureProvider : IClientFeatureProvider
    {
        public TFeatureModel Execute<TFeatureModel, TConverter>(params object[] args)
            where TFeatureModel : IFeatureModel
            where TConverter : IConvertingService
        {
            var converter = FeaturesFactory.ConvertingService<TConverter>();

            var method = typeof(TConverter).GetMethod(nameof(IConvertingService.Execute))!.MakeGenericMethod(new Type[] { typeof(TFeatureModel) });

            var result = (TFeatureModel)method.Invoke(converter, args)!;

            return result;
        }
    }
}
