namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;
