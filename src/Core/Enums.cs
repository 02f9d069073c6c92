/*
 * Service types of an order and the two discount kinds.
 */
namespace ObdeTec.Core;

public enum ServiceType { None = 0, DineIn = 1, Takeaway = 2, Delivery = 3 }
public enum DiscountType { Percent = 0, Fixed = 1 }
