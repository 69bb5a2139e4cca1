using System;
using System.Threading.Tasks;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>Holds the worker that applies the service's menu messages.</summary>
    public static class Menu
    {
        public static MenuWorker worker { get; } = new MenuWorker();
    }

    public class MenuWorker
    {
        public bool CreatePos(CreatePos pos) => throw new NotImplementedException();
        public void SetMenu(UpdateMenu menu) => throw new NotImplementedException();
        public Task CreateTempOrderCategories() => throw new NotImplementedException();
        public void SetMenuItems(UpdateMenuItems items) => throw new NotImplementedException();
        public Task UpdatePriceMenu(UpdateMenuPrice prices) => throw new NotImplementedException();
        public void MenuValidation(MenuValidationRequest request, int request_id) => throw new NotImplementedException();
    }
}
