// Does iikoFront's part: it creates the plug-in class only with its licence module.
using System;
using System.Reflection;
using Plugin.App;
using Resto.Front.Api;

var host = new FrontHost(Environment.CurrentDirectory);
var moduleId = typeof(MasterDeliveryPlugin).GetCustomAttribute<PluginLicenseModuleIdAttribute>()!.ModuleId;

if (!host.HasLicense(moduleId)) {
    Console.WriteLine($"Нет лицензии на модуль {moduleId}: плагин Master Delivery не загружен.");
    return;
}

using (new MasterDeliveryPlugin()) Console.ReadLine();
